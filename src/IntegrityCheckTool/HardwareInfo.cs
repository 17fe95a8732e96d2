using System.Diagnostics;
using System.Globalization;
using System.Management;
using System.Text;
using Microsoft.Win32;

namespace IntegrityCheckTool;

/// <summary>
/// Гет hardware инфо.
/// </summary>
internal static class HardwareInfo
{
    /// <summary>
    /// Gets the OS, CPU, disk and network information, including an MTU test against the specified server.
    /// </summary>
    /// <param name="host">The host name of the server.</param>
    internal static string Get(string host)
    {
        // Sections are joined in a fixed order: OS, CPU, disk, network, then the MTU ping against
        // the given server.
        StringBuilder output = new();
        output.AppendLine(GetOsInfo());
        output.AppendLine(GetProcessorInfo());
        output.AppendLine(GetDiskInformation());
        output.Append(GetNetworkInfo());
        output.Append(GetMtuTestResult(host));

        return output.ToString();
    }

    private static string GetOsInfo()
    {
        // If the WMI query throws, the fallback reads the same fields from the registry; any
        // exception is caught, whatever its type.
        try
        {
            return GetOsInfoUsingWmi();
        }
        catch
        {
            return GetSectionTitle("OS")
                   + "OS Name: "
                   + GetRegistryValue("SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion", "ProductName", "Unknown")
                   + " "
                   + "\nVersion: "
                   + GetRegistryValue("SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion", "CurrentVersion", "Unknown")
                   + "."
                   + GetRegistryValue("SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion", "CurrentBuildNumber", "Unknown")
                   + " "
                   + "\nArchitecture: "
                   + (Environment.Is64BitOperatingSystem ? "64-bit" : "32-bit")
                   + "\n";
        }
    }

    private static string GetOsInfoUsingWmi()
    {
        // Создаем новый StringBuilder для хранения результата с заголовком раздела "OS Information"
        StringBuilder builder = new(GetSectionTitle("OS"));

        // Используем менеджер для запроса информации об ОС (Win32_OperatingSystem) с помощью WMI
        using ManagementObjectSearcher searcher = new("SELECT * FROM Win32_OperatingSystem");
        // Each Win32_OperatingSystem instance adds its own block, so zero results leave only the
        // section title.
        // Проходим по результатам запроса и добавляем информацию об ОС в StringBuilder
        foreach (ManagementBaseObject? result in searcher.Get())
        {
            // WMI properties can be null, so each one falls back to "Unknown" rather than
            // throwing.
            string osName = result["Caption"]?.ToString() ?? "Unknown"; // Получаем название ОС
            string version = result["Version"]?.ToString() ?? "Unknown"; // Получаем версию ОС
            string buildNumber = result["BuildNumber"]?.ToString() ?? "Unknown"; // Получаем номер сборки ОС

            builder.AppendLine("OS Name: " + osName);
            builder.AppendLine("Version: " + version + " (Build " + buildNumber + ")");
            builder.AppendLine("Architecture: " + (Environment.Is64BitOperatingSystem ? "64-bit" : "32-bit"));
        }

        // Возвращаем полученную информацию об ОС
        return builder.ToString();
    }

    /// <summary>
    /// Only processor 0 is read from the registry; the logical count comes from
    /// Environment.ProcessorCount.
    /// </summary>
    private static string GetProcessorInfo()
    {
        // Получаем имя процессора из реестра
        string processor = GetRegistryValue("HARDWARE\\DESCRIPTION\\System\\CentralProcessor\\0", "ProcessorNameString", "Unknown");
        return GetSectionTitle("CPU") + "Processor Name: " + processor + " " + "\n" + $"Logical Processors: {Environment.ProcessorCount} " + "\n";
    }

    private static string GetDiskInformation()
    {
        StringBuilder builder = new(GetSectionTitle("Disk"));

        try
        {
            // Используем WMI для получения информации о дисках
            using ManagementObjectSearcher searcher = new("SELECT * FROM Win32_DiskDrive");

            // Перечисляем найденные диски
            foreach (ManagementBaseObject?item in searcher.Get())
            {
                string model = item["Model"]?.ToString() ?? "Unknown";

                // Размер диска в байтах
                long sizeInBytes = item["Size"] != null ? Convert.ToInt64(item["Size"]) : 0;

                // Добавляем информацию о диске в `StringBuilder`, переводя размер в ГБ с округлением до 2-х символов после запятой.
                builder.AppendLine($"{model}: {ConvertToGb(sizeInBytes)} GB");
            }
        }
        catch (Exception ex)
        {
            // On failure the drives gathered before the exception stay in the output, followed by
            // the error text.
            builder.AppendLine("Error retrieving disk info: " + ex.Message);
        }

        return builder.ToString();
    }

    /// <summary>
    /// Command failures come back as text from ExecuteCommand, so this section never throws.
    /// </summary>
    private static string GetNetworkInfo()
    {
        StringBuilder builder = new(GetSectionTitle("Network"));

        // Выполняем команду netsh для получения информации о сетевых интерфейсах
        builder.Append(ExecuteCommand("netsh", "interface ipv4 show subinterfaces"));

        // Выполняем команду ipconfig для получения информации о сетевых адаптерах
        builder.Append(ExecuteCommand("ipconfig", "/all"));

        // Возвращаем результат выполнения обеих команд
        return builder.ToString();
    }

    private static string GetMtuTestResult(string? host)
    {
        // Создает экземпляр класса StringBuilder для хранения результатов
        StringBuilder builder = new(GetSectionTitle("MTU"));

        // Если указанный хост не равен null и является допустимым именем хоста, то выполняет команду ping с параметрами: -f -l 1472 (фрагментация и размер пакета 1472 байта)
        builder.Append(host != null && Uri.CheckHostName(host) != UriHostNameType.Unknown ? ExecuteCommand("ping", host + " -f -l 1472") : string.Empty);

        // Возвращает результат выполнения команд в виде строкового значения
        return builder.ToString();
    }

    /// <summary>
    /// Method to get a string representation of a section header with three '=' symbols on each side and a newline
    /// </summary>
    /// <param name="sectionName">The name of the section</param>
    /// <returns>A string with the section title.</returns>
    private static string GetSectionTitle(string sectionName)
    {
        return "=== " + sectionName + " Information ===\n";
    }

    /// <summary>
    /// Gets the registry value.
    /// </summary>
    /// <param name="keyPath">The key path.</param>
    /// <param name="valueName">Name of the value.</param>
    /// <param name="defaultValue">The default value.</param>
    private static string GetRegistryValue(string keyPath, string valueName, string defaultValue)
    {
        try
        {
            using RegistryKey? key = Registry.LocalMachine.OpenSubKey(keyPath);

            // Covers both a missing key (null) and a missing value (the default is returned).
            return key?.GetValue(valueName, defaultValue)?.ToString() ?? defaultValue;
        }
        catch (Exception ex)
        {
            // The error text takes the place of the value, so callers always get a string.
            return "Error: " + ex.Message;
        }
    }

    /// <summary>
    /// Преобразует байты в гигабайты.
    /// </summary>
    private static string ConvertToGb(long bytes)
    {
        // Binary gigabytes with up to two decimals and an invariant decimal point, e.g.
        // 500107862016 bytes gives "465.76".
        return (bytes / Math.Pow(1024.0, 3.0)).ToString("0.##", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Executes the command.
    /// </summary>
    /// <param name="command">The command.</param>
    /// <param name="arguments">The arguments.</param>
    private static string ExecuteCommand(string command, string arguments)
    {
        StringBuilder output = new();

        try
        {
            using Process process = new();

            // Console tools write in the OEM code page, so output is decoded with it to keep
            // non-ASCII text readable.
            process.StartInfo = new ProcessStartInfo
            {
                FileName = command,
                Arguments = arguments,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true,
                StandardOutputEncoding =
                    Encoding.GetEncoding(CultureInfo.CurrentCulture.TextInfo.OEMCodePage),
                StandardErrorEncoding =
                    Encoding.GetEncoding(CultureInfo.CurrentCulture.TextInfo.OEMCodePage)
            };

            process.Start();

            // Stdout is read to the end before stderr; this order can hang if the child fills the
            // stderr pipe while stdout is still open.
            string outputData = process.StandardOutput.ReadToEnd();
            string errorData = process.StandardError.ReadToEnd();

            // WaitForExit is called only after both streams are drained, so the child cannot block
            // on a full pipe at this point.
            process.WaitForExit();

            output.AppendLine(outputData);

            if (!string.IsNullOrEmpty(errorData))
            {
                output.AppendLine("Error: " + errorData);
            }
        }
        catch (Exception ex)
        {
            output.AppendLine("Exception: " + ex.Message);
        }

        return output.ToString();
    }
}
