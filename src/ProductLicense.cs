/*
 * License subclass from System.ComponentModel that holds a context string, a quantity and an owner
 * name, all fixed at construction. LicenseKey returns the context, and Dispose releases nothing.
 */
using System.ComponentModel;

internal class ProductLicense : License
{
    private string m_Context;
    private int m_Quantity;
    private string m_LicenseOwner;

    public ProductLicense(string context, int quantity, string licenseOwner)
    {
        m_Context = context;
        m_Quantity = quantity;
        m_LicenseOwner = licenseOwner;
    }
    public override string LicenseKey => m_Context;
    public string Name => m_LicenseOwner;
    public int Quantity => m_Quantity;
    public override void Dispose()
    {
    }
}
