/*
 * Options, codes and callbacks for ZIP archives: compression and encryption choices, actions for
 * existing files and errors, entry sources, and timestamp kinds as flags. The delegates let
 * callers open, write or close entry streams by entry name, or pick a compression level for each
 * file.
 */
using System;
using System.IO;

namespace Ionic.Zip
{
  internal enum AddOrUpdateAction
  {
    AddOnly = 0,
    AddOrUpdate = 1,
  }

  public delegate void CloseDelegate(string entryName, Stream stream);

  /// <summary>
  /// The values are the method numbers the ZIP format records for an entry: 0 for stored data, 8
  /// for Deflate and 12 for BZip2.
  /// </summary>
  public enum CompressionMethod
  {
    None = 0,
    Deflate = 8,
    BZip2 = 12,
  }

  internal enum CryptoMode
  {
    Encrypt = 0,
    Decrypt = 1,
  }

  public enum EncryptionAlgorithm
  {
    None = 0,
    PkzipWeak = 1,
    WinZipAes128 = 2,
    WinZipAes256 = 3,
    Unsupported = 4,
  }

  public enum ExtractExistingFileAction
  {
    Throw = 0,
    OverwriteSilently = 1,
    DoNotOverwrite = 2,
    InvokeExtractProgressEvent = 3,
  }

  public delegate Stream OpenDelegate(string entryName);

  public enum SelfExtractorFlavor
  {
    ConsoleApplication = 0,
    WinFormsApplication = 1,
  }

  public delegate Ionic.Zlib.CompressionLevel SetCompressionCallback(string localFileName, string fileNameInArchive);

  public delegate void WriteDelegate(string entryName, Stream stream);

  /// <summary>
  /// Default and Never share the value 0, so they are one option and cannot be told apart once set;
  /// ZipOption below does the same.
  /// </summary>
  public enum Zip64Option
  {
    Default = 0,
    Never = 0,
    AsNecessary = 1,
    Always = 2,
  }

  public enum ZipEntrySource
  {
    None = 0,
    FileSystem = 1,
    Stream = 2,
    ZipFile = 3,
    WriteDelegate = 4,
    JitStream = 5,
    ZipOutputStream = 6,
  }

  /// <summary>
  /// The values are powers of two, so kinds can be combined; for example, DOS | Unix is 5.
  /// </summary>
  [Flags]
  public enum ZipEntryTimestamp
  {
    None = 0,
    DOS = 1,
    Windows = 2,
    Unix = 4,
    InfoZip1 = 8,
  }

  public enum ZipErrorAction
  {
    Throw = 0,
    Skip = 1,
    Retry = 2,
    InvokeErrorEvent = 3,
  }

  public enum ZipOption
  {
    Default = 0,
    Never = 0,
    AsNecessary = 1,
    Always = 2,
  }
}
