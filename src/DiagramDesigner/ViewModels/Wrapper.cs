namespace DiagramDesigner.ViewModels
{
    /// <summary>
    /// Wraps a value so a grid can edit it in place: a list of strings gets a settable Value per row.
    /// </summary>
    public class Wrapper<T>
    {
        public T Value { get; set; }

        public Wrapper()
        {
        }

        public Wrapper(T value)
        {
            Value = value;
        }
    }
}
