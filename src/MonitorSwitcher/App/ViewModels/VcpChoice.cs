namespace MonitorSwitcher.App.ViewModels;

// One entry of a monitor's manufacturer VCP picker — value + label.
public sealed record VcpChoice(uint Value, string Label)
{
    /// <summary>The label — what the combobox displays.</summary>
    public override string ToString()
    {
        // Lets a combobox without an item template show the label rather than the record's
        // generated text.
        return Label;
    }
}
