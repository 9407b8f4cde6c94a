/*
 * Attribute for classes and structs that carries one text value. The constructor sets Text, and
 * the property stays writable afterwards.
 */
using System;

namespace DiagramDesigner.Infrastructure
{
    [AttributeUsage(AttributeTargets.Struct | AttributeTargets.Class)]
    internal class WatermarkAttribute : Attribute
    {
        public WatermarkAttribute(string text)
        {
            Text = text;
        }

        public string Text { get; set; }
    }
}
