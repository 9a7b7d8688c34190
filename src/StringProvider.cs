/// <summary>
/// Supplies a fixed label; GetLabel always returns "Label".
/// </summary>
internal class StringProvider
{
    public string GetLabel()
    {
        return "Label";
    }
}
