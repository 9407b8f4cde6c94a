using EditMyBlocks.XAML;

namespace EditMyBlocks
{
    /// <summary>
    /// A block's main attributes as typed values over the texts of its settings: reading parses
    /// them (0 where a number does not parse), writing stores the text.
    /// </summary>
    public class ClassAttributes
    {
        private readonly ToolboxItemSettings Settings;

        public ClassAttributes(ToolboxItemSettings settings)
        {
            Settings = settings;
        }

        public string DisplayName
        {
            get => Settings.DisplayName;
            set => Settings.DisplayName = value;
        }

        public string FriendlyName
        {
            get => Settings.FriendlyName;
            set => Settings.FriendlyName = value;
        }

        public int Width
        {
            get => ToInt(Settings.Width);
            set => Settings.Width = value.ToString();
        }

        public int Height
        {
            get => ToInt(Settings.Height);
            set => Settings.Height = value.ToString();
        }

        public int Version
        {
            get => ToInt(Settings.Version);
            set => Settings.Version = value.ToString();
        }

        internal static int ToInt(string value) => int.TryParse(value, out int i) ? i : 0;
    }
}
