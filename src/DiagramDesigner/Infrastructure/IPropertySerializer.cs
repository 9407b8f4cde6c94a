/*
 * Disposable serializer contract: the return value tells success, and the text comes out through
 * value.
 */
using System;

namespace DiagramDesigner.Infrastructure
{
  internal interface IPropertySerializer : IDisposable
  {
    bool TrySerialize(out string value);
  }
}
