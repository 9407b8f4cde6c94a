namespace SherpaGit
{
    /// <summary>
    /// The outcome of a git command: YesError with the message in Value, or success with Tag
    /// (the project to open, or the name of the command that completed).
    /// </summary>
    public class Error
    {
        public bool YesError { get; set; } = false;
        public string Value { get; set; } = "";
        public string Tag { get; set; } = "";

        public static Error Fail(string value) => new Error { YesError = true, Value = value };
        public static Error Ok(string tag) => new Error { Tag = tag };
    }
}
