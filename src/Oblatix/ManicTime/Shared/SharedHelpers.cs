using System.Text;
using System.Text.Json;
using System.Xml.Linq;

namespace Oblatix.ManicTime.Shared;

public static class JsonExtensions
{
    /// <summary>
    /// Uses the runtime type, so members of a derived class are written even through a base
    /// reference. A null value throws.
    /// </summary>
    public static string ToJson(this object value) => JsonSerializer.Serialize(value, value.GetType());
}

public static class XmlHelper
{
    /// <summary>
    /// Written without indentation to keep the bytes compact. BytesToXml reads them back.
    /// </summary>
    public static byte[] GetBytesFromXml(XElement element) => Encoding.UTF8.GetBytes(element.ToString(SaveOptions.DisableFormatting));

    public static XElement BytesToXml(byte[] data)
    {
        using var stream = new MemoryStream(data);
        return XElement.Load(stream);
    }
}

public class NotFoundException(string message) : Exception(message);

public class OperationValidationException(string message) : Exception(message);
