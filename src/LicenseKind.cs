/// <summary>
/// The two licence states: trial, or running with a licence.
/// </summary>
internal enum LicenseKind
{
    Trial,
    Licensed
}
