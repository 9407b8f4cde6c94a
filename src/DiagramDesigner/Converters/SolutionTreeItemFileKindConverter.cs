/*
 * Maps a solution tree item to the name of an icon for its kind, returned as a string for the
 * view's bindings. File items and link items share GetFileKind, but a link with IsUrlLink set gets
 * the link icon before any file flag is checked. A reference item gets the puzzle piece name, and
 * any other value, including null, gives an empty string. Only one-way conversion is supported;
 * ConvertBack throws.
 */
using DiagramDesigner.ViewModels;
using System;
using System.Windows.Data;

namespace DiagramDesigner.Converters
{
    public class SolutionTreeItemFileKindConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (value is ProjectFileItem projectFileItem)
            {
                return GetFileKind(projectFileItem.IsFileDiagram,
                                   projectFileItem.IsFileExcel,
                                   projectFileItem.IsFileWord,
                                   projectFileItem.IsFileArchive,
                                   projectFileItem.IsFileAudio,
                                   projectFileItem.IsFileImage,
                                   projectFileItem.IsFilePdf,
                                   projectFileItem.IsFilePowerpoint);
            }
            else if (value is ProjectLinkItem projectLinkItem)
            {
                if(projectLinkItem.IsUrlLink)
                {
                    return "LinkSolid";
                }

                return GetFileKind(projectLinkItem.IsFileDiagram,
                                   projectLinkItem.IsFileExcel,
                                   projectLinkItem.IsFileWord,
                                   projectLinkItem.IsFileArchive,
                                   projectLinkItem.IsFileAudio,
                                   projectLinkItem.IsFileImage,
                                   projectLinkItem.IsFilePdf,
                                   projectLinkItem.IsFilePowerpoint);
            }
            else if (value is ReferencesItem)
            {
                return "PuzzlePieceSolid";
            }

            return string.Empty;
        }

        /// <summary>
        /// The flags are checked in a fixed order and the first true one wins, so an item flagged
        /// both as a diagram and as an image gets "FileCodeRegular". With no flag set, the generic
        /// "FileRegular" is returned.
        /// </summary>
        private static string GetFileKind(bool isDiagram, bool isExcel, bool isWord, bool isArchive, bool isAudio, bool isImage, 
            bool isPdf, bool isPowerPoint)
        {
            if (isDiagram) return "FileCodeRegular";
            else if (isExcel) return "FileExcelRegular";
            else if (isWord) return "FileWordRegular";
            else if (isArchive) return "FileArchiveRegular";
            else if (isAudio) return "FileAudioRegular";
            else if (isImage) return "FileImageRegular";
            else if (isPdf) return "FilePdfRegular";
            else if (isPowerPoint) return "FilePowerpointRegular";
            else return "FileRegular";
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
