using DiagramDesigner;
using DocumentFormat.OpenXml.Packaging;
using System;
using System.Text;

namespace OpenXmlHelpers
{
    /// <summary>
    /// Word (.docx) files read through the Open XML SDK.
    /// </summary>
    public static class Word
    {
        /// <summary>
        /// The text of the document, one paragraph a line, in RawResult.
        /// </summary>
        public static PSResult GetText(string fileName)
        {
            try
            {
                using (var document = WordprocessingDocument.Open(fileName, false))
                {
                    var body = document.MainDocumentPart?.Document?.Body;
                    var text = new StringBuilder();
                    if (body != null)
                    {
                        foreach (var paragraph in body.Descendants<DocumentFormat.OpenXml.Wordprocessing.Paragraph>())
                            text.AppendLine(paragraph.InnerText);
                    }
                    return PSResult.SuccessRaw(text.ToString());
                }
            }
            catch (Exception ex)
            {
                return PSResult.Error(ex);
            }
        }
    }
}
