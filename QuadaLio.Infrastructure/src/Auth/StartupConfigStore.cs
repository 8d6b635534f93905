/*
 * Loads and saves the startup configuration in one file in the shared app data directory. Load
 * returns a default result when the file is missing or unreadable, or when the reader yields null.
 * It deletes the file only when its JSON cannot be parsed. Save has no error handling, so write
 * failures reach the caller.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using QuadaLio.Infrastructure.Security;
using QuadaLio.Shared;

namespace QuadaLio.Infrastructure.Auth;

public sealed class StartupConfigStore
{
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true,
    };

    private const string FileName = "startup-config.smi";
    private readonly string _path;

    public StartupConfigStore()
    {
        Directory.CreateDirectory(AppRuntimePaths.SharedAppDataDirectory);
        _path = Path.Combine(AppRuntimePaths.SharedAppDataDirectory, FileName);
    }

    public StartupConfigResult Load()
    {
        if (!File.Exists(_path))
        {
            return new StartupConfigResult();
        }

        try
        {
            return SecureLocalFileStore.ReadJson<StartupConfigResult>(
                       _path,
                       null,
                       JsonOptions,
                       "startup-config") ??
                   new StartupConfigResult();
        }
        catch (JsonException)
        {
            // A parse failure is the only case that removes the file; decryption and IO failures
            // keep it.
            SecureLocalFileStore.Delete(_path);
            return new StartupConfigResult();
        }
        catch (CryptographicException)
        {
            // 启动配置是接口地址缓存,跨设备搬运后无法解密并不应阻断登录;
            // 返回默认地址即可，原文件留底，等回到原设备时仍可正常读取。
            return new StartupConfigResult();
        }
        catch (IOException)
        {
            return new StartupConfigResult();
        }
    }

    public void Save(StartupConfigResult config)
    {
        SecureLocalFileStore.WriteJson(_path, config, JsonOptions, "startup-config");
    }
}
