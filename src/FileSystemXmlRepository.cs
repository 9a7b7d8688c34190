/*
 * Stores and loads data-protection key XML elements as separate .xml files in an "https-keydir"
 * folder under the configured data directory. GetAllElements reads each top-level .xml file there
 * and drops any file that fails to read or parse. StoreElement checks the name, creates the folder
 * on first write and writes one file per element. Both methods rebuild the folder path on each
 * call rather than caching it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Oblatix.ManicTime.Server.Authentication.ManicTime;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AppSettings;
using Microsoft.AspNetCore.DataProtection.Repositories;
using Microsoft.Extensions.Logging;

internal class FileSystemXmlRepository(
    IGlobalAppSettingsSnapshot globalAppSettingsSnapshot,
    ILoggerFactory loggerFactory)
    : IXmlRepository
{
    private readonly ILogger _logger = loggerFactory.CreateLogger<ManicTimeAuthenticationModule>();

    public IReadOnlyCollection<XElement> GetAllElements()
    {
        var keyDirectory = GetKeyDirectory();
        if (!keyDirectory.Exists)
        {
            // A missing folder just means no keys have been stored yet, so reading returns an
            // empty set and does not create it.
            return [];
        }

        return keyDirectory
            .EnumerateFileSystemInfos("*.xml", System.IO.SearchOption.TopDirectoryOnly)
            .Select(GetElementFromFile)
            .Where(e => e is not null)
            .Cast<XElement>()
            .ToArray();
    }

    public void StoreElement(XElement element, string fileName)
    {
        if (element == null)
        {
            throw new ArgumentNullException(nameof(element));
        }
        // Only ASCII letters, digits, '-' and '_' pass, so "key-1_a" is accepted while "../x" or
        // "a.b" throws, which keeps the written file inside the key folder.
        if (string.IsNullOrEmpty(fileName) || fileName.All(c => char.IsAsciiLetterOrDigit(c) || c == '-' || c == '_') is false)
        {
            throw new InvalidOperationException($"{fileName} is not valid file name");
        }

        var keyDirectory = GetKeyDirectory();
        if (keyDirectory.Exists is false)
        {
            keyDirectory.Create();
        }

        var path = Path.Combine(keyDirectory.FullName, fileName + ".xml");
        var data = XmlHelper.GetBytesFromXml(element);
        // An existing file with the same name is overwritten.
        File.WriteAllBytes(path, data);
        _logger.LogInformation($"Stored {fileName} file {path}");
    }

    private XElement? GetElementFromFile(FileSystemInfo fileSystemInfo)
    {
        var filePath = fileSystemInfo.FullName;
        try
        {
            var data = File.ReadAllBytes(filePath);
            return XmlHelper.BytesToXml(data);
        }
        catch (Exception err)
        {
            // An unreadable file is skipped and kept, so a key file that is locked or still being
            // written is read again later.
            _logger.LogError(err, "Failed to read or parse {path}. Skipping the file.", filePath);
            return null;
        }
    }

    private DirectoryInfo GetKeyDirectory()
    {
        return new DirectoryInfo(Path.Combine(
            globalAppSettingsSnapshot.DataDir(),
            "https-keydir"));
    }
}
