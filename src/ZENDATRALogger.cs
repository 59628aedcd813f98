/*
 * Appends timestamped debug lines to a logs.txt file in a plugin folder named after
 * PluginLog.SystemName, and only does so when debug output was enabled in the constructor. The
 * file can also be cleared, located or read back as bytes. Logging and clearing swallow every
 * exception, so failures never reach callers.
 */
using Nop.Core;
using Nop.Core.Domain.Logging;
using Nop.Core.Infrastructure;
using Nop.Services.Configuration;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Services.Messages;
using Nop.Services.Security;
using System;
using System.IO;
using System.Threading.Tasks;

namespace MelveVo.Plugin.Payments.SquareWebPayments;

public class ZENDATRALogger
{
    private readonly INopFileProvider _fileProvider;
    private readonly bool _showDebugInfo;
    private string _fileName;
    private string _filePath;
    public ZENDATRALogger(bool showDebugInfo = false)
    {
        _showDebugInfo = showDebugInfo;

        _fileName = PluginLog.SystemName;
        // An empty system name falls back to "zzz", so the path still has a folder segment.
        if (_fileName.Length == 0)
            _fileName = "zzz";
        _fileProvider = EngineContext.Current.Resolve<INopFileProvider>();
        _filePath = _fileProvider.MapPath("/Plugins/" + _fileName + "/logs.txt");
    }

    public async Task LogMessageAsync(string message)
    {
        try
        {
            if (!_showDebugInfo)
                return;
            // The timestamp and the message are on separate lines within one entry.
            message = string.Format("{0}{1} - {2}", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), Environment.NewLine, message);
            try
            {
                // Once the file exceeds 10 MiB (10 × 1024 × 1024 bytes), it is deleted and logging
                // starts over. A failure in this check is ignored and the write still goes ahead.
                if (_fileProvider.FileExists(_filePath) && _fileProvider.FileLength(_filePath) > 10485760L)
                {
                    _fileProvider.DeleteFile(_filePath);
                }
            }
            catch
            { }

            Directory.CreateDirectory(Path.GetDirectoryName(_filePath));
            // FileShare.Read lets other readers open the log while an entry is being appended.
            using (var fs = new FileStream(_filePath, FileMode.Append, FileAccess.Write, FileShare.Read))
            {
                using (var sw = new StreamWriter(fs))
                {
                    await sw.WriteLineAsync(message);
                }
            }

        }
        catch { }
    }
    public void ClearLogFile()
    {
        try
        {
            if (_fileProvider.FileExists(_filePath))
            {
                _fileProvider.DeleteFile(_filePath);
            }
        }
        catch { }
    }
    public string GetLogFilePath()
    {
        return _filePath;
    }
    /// <summary>
    /// Returns null both when the file does not exist and when reading it fails.
    /// </summary>
    public async Task<byte[]> ReadAllBytesAsync()
    {
        if (!_fileProvider.FileExists(_filePath))
            return null;
        try
        {
            return await _fileProvider.ReadAllBytesAsync(_filePath);
        }
        catch
        {
            return null;
        }
    }

}
