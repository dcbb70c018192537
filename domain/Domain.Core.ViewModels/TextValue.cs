namespace valdaRia.Domain.Core.ViewModels;

// A drop-down entry: the shown text and the value sent back.
public class TextValue
{
    public string Text { get; set; }
    public string Value { get; set; }
}
