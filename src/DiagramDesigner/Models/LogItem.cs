/*
 * Represents one log line that is both read and written as a Log element with an ID attribute and
 * message text, and shown in the log view through display-only properties. The Set methods fill in
 * a bracketed block or diagram label, its tooltip, and a navigation command of the form
 * "GoBlock|||id" or "GoDiagram|||header", which IsMessageBlockCommand reports as present when it
 * is non-empty.
 */
using System;
using System.Windows.Media;
using System.Xml.Serialization;
using DiagramDesigner.ViewModels;

namespace DiagramDesigner.Models
{
    // For Serialize Command.RobotAgent.Log
    [XmlRoot(ElementName = "Log")]
    public class LogItem
    {
        [XmlText]
        public string Text { get => _text; set => _text = value; }

        [XmlAttribute(AttributeName = "ID")]
        public string ID { get; set; } = null;

        [XmlIgnore]
        public object RawObject { get; set; } = null;

        // Property
        [XmlIgnore] public DateTime Time { get; } = DateTime.Now;
        /// <summary>
        /// Time is fixed when the item is constructed, including when XmlSerializer creates it, and
        /// is shown as year.month.day with 24-hour time.
        /// </summary>
        [XmlIgnore] public string MessageTime { get => $"[{Time:yyyy.MM.dd HH:mm:ss}]"; }
        [XmlIgnore] public string MessageText { get => this.Text; }
        [XmlIgnore] public string MessageBlock { get; set; } = "";
        [XmlIgnore] public string MessageBlockToolTip { get; set; } = "";
        [XmlIgnore] public string MessageType { get; set; } = "";
        [XmlIgnore] public bool IsBold { get; set; } = false;
        [XmlIgnore] public Color ForegroundColor { get; set; } = Colors.Black;
        [XmlIgnore] public string MessageBlockCommand { get; set; } = "";
        [XmlIgnore] public bool IsMessageBlockCommand { get => MessageBlockCommand.Length > 0; }
        
        public override string ToString()
        {
            return MessageBlock + " " + MessageText;
        }

        /// <summary>
        /// Clears the label and tooltip first; with a null diagram or block it returns there and
        /// leaves any earlier MessageBlockCommand in place.
        /// </summary>
        internal void SetBlock(ProjectFileItem diagram, Functionality.DesignerItem block)
        {
            MessageBlock = "";
            MessageBlockToolTip = "";
            if (diagram == null || block == null) return;

            var diagName = diagram.Diagram.ShortDisplayName;

            MessageBlock = "[" + block.DisplayName + "]";
            MessageBlockToolTip = "\"" + diagName + "\" - \"" + block.DisplayName + "\"";
            MessageBlockCommand = $"GoBlock|||{block.ID}";
        }

        /// <summary>
        /// Like SetBlock but leaves MessageBlock untouched, so the visible label stays while the
        /// tooltip and double-click target point at the block.
        /// </summary>
        internal void SetDblClick(ProjectFileItem diagram, Functionality.DesignerItem block)
        {
            MessageBlockToolTip = "";
            if (diagram == null || block == null) return;

            var diagName = diagram.Diagram.ShortDisplayName;
            MessageBlockToolTip = "\"" + diagName + "\" - \"" + block.DisplayName + "\"";
            MessageBlockCommand = $"GoBlock|||{block.ID}";
            
        }


        /// <summary>
        /// A block ID takes precedence; otherwise a diagram header alone gives a diagram link
        /// labelled with its file name minus extension, e.g. "Main.process" gives "[Main]". With
        /// both empty, the label and tooltip stay cleared and the command is unchanged.
        /// </summary>
        internal void SetBlock(ClassFindReplaceControl.FindReplaceItem item)
        {
            MessageBlock = "";
            MessageBlockToolTip = "";

            if (item.BlockID.Length > 0)
            {
                // DiagramDesigner
                var diagName = System.IO.Path.GetFileNameWithoutExtension(item.DiagramHeader);

                MessageBlock = "[" + item.BlockName + "]";
                MessageBlockToolTip = "\"" + diagName + "\" - \"" + item.BlockName + "\"";
                MessageBlockCommand = "GoBlock|||" + item.BlockID;
            }
            else if (item.DiagramHeader.Length > 0)
            {
                // RegexTester
                var diagName = System.IO.Path.GetFileNameWithoutExtension(item.DiagramHeader);

                MessageBlock = "[" + diagName + "]";
                MessageBlockToolTip = "\"" + diagName + "\"";
                MessageBlockCommand = "GoDiagram|||" + item.DiagramHeader;
            }
        }

        internal void SetDiagram(string innerHeader)
        {
            MessageBlock = "[" + innerHeader + "]";
            MessageBlockToolTip = "\"" + innerHeader + "\"";
            MessageBlockCommand = "GoDiagram|||" + innerHeader;
        }

        internal string GenerateNameVariable()
        {
            // Without a block label the name comes from the clock, e.g. 14:23:05 gives
            // "var142305".
            if (string.IsNullOrEmpty(MessageBlock))
            {
                return $"var{DateTime.Now:HHmmss}";
            }
            else
            {
                var trim = ClassSystem.TrimAll(MessageBlock);

                if (trim.Length == 0)
                    return trim;

                // A leading digit gets a "v" prefix, e.g. "3step" becomes "v3step"; an empty
                // trimmed label is returned as an empty name.
                if (char.IsDigit(trim[0])) trim = "v" + trim;
                return trim;
            }
        }

        [XmlIgnore]
        string _text = "";
    }
}
