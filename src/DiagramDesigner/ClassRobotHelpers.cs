/*
 * Builds a machine fingerprint and reads a stored serial key. ComputerInfo joins a processor
 * identifier, the MAC of one remembered Ethernet adapter and a per-user random value kept in the
 * registry, then hashes the result with MD5. SerialKey decodes the SerialKey entry of the Main
 * section in the robot settings INI file. Both properties keep a non-empty result in their public
 * field and reuse it on later reads. A null or empty result is computed again on the next read.
 */
using System;
using System.Linq;
using System.Management;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;
using DiagramDesigner.Infrastructure;
using IniParser;

namespace DiagramDesigner
{
    public class ClassRobotHelpers
    {
        #region Вспомогательные ключи для шифрования
        // Используемые ключи
        public string _computerInfo = null;
        /// <summary>
        /// Holds the decoded serial key once read; it stays null while the INI file or its entry
        /// cannot be read, so every SerialKey read retries.
        /// </summary>
        public string _serialKey = null;
        // Информация о компьютере
        public string ComputerInfo
        {
            get { return GetComputerInfo(); }
        }
        // Серийный номер лицензии
        public string SerialKey
        {
            get { return GetSerialKey(); }
        }
        /// <summary>
        /// Информация о компьютере системы
        /// </summary>
        /// <returns>MD5-хэш информации о компьютере</returns>
        private string GetComputerInfo()
        {
            // A cached fingerprint is returned as is; it stays null until all three parts have
            // been gathered without an exception.
            if (!string.IsNullOrEmpty(_computerInfo))
                return _computerInfo;
            // The parts are joined in a fixed order before hashing, so changing any part or the
            // order gives a different 32-character hash. The CPU and MAC parts catch their own
            // errors and return fixed text. A registry failure reaches this catch instead and
            // leaves _computerInfo null.
            try
            {
                string cpuKey = GetCPUIDKEY();
                string macKey = GetMACKEY();
                string regKey = GetREGKEY();
                _computerInfo = ToMD5(cpuKey + macKey + regKey);
            }
            catch{}
            return _computerInfo;
        }
        /// <summary>
        /// Reads only the first Win32_Processor instance and then breaks. It uses processorID, or
        /// the caption when the ID formats to an empty string (a null Value interpolates to "").
        /// With no instances the result is empty, and any WMI error returns a fixed fallback string
        /// instead.
        /// </summary>
        private static string GetCPUIDKEY()
        {
            string currentInfo = "";
            try
            {
                using (ManagementClass mc = new ManagementClass("win32_processor"))
                {
                    using (ManagementObjectCollection moc = mc.GetInstances())
                    {
                        foreach (ManagementObject mo in moc)
                        {
                            if (currentInfo == "")
                            {
                                currentInfo = $"{mo.Properties["processorID"].Value}";
                                if (currentInfo.Length == 0) currentInfo = $"{mo.Properties["caption"].Value}";
                                break;
                            }
                        }
                    }
                }
            }
            catch
            {
                return "LorroTix Processor";
            }
            return currentInfo;
        }
        /// <summary>
        /// Возвращает MAC-ключ.
        /// </summary>
        /// <returns>MAC-ключ</returns>
        private string GetMACKEY()
        {
            StringBuilder macKey = new StringBuilder();
            // On the first run, the hash of the first Ethernet adapter that is up is stored in
            // Settings.UsedInterface and saved. After that, only the adapter whose name hashes to
            // that stored value adds its MAC, which PhysicalAddress formats as bare hex digits. If
            // that adapter is absent or down, the key is an empty string, so another adapter's
            // address never enters the fingerprint.
            try
            {
                // Читаем ранее используемый интерфейс
                var usedInterface = Settings.Instance.UsedInterface;
                // Проходим по всем интерфейсам компьютера
                foreach (NetworkInterface adapter in NetworkInterface.GetAllNetworkInterfaces())
                {
                    // Берем только ethernet интерфейсы
                    if (adapter.NetworkInterfaceType != NetworkInterfaceType.Ethernet)
                        continue;
                    // Берем только активные интерфейсы
                    if (adapter.OperationalStatus != OperationalStatus.Up)
                        continue;
                    // Если ранее интерфейс не определён
                    if (string.IsNullOrEmpty(usedInterface))
                    {
                        // Используем текущей интерфейс
                        usedInterface = ToMD5(adapter.Name);
                        Settings.Instance.UsedInterface = usedInterface;
                        Settings.Instance.Save();
                    }
                    // Получаем хэш текущего интерфейса
                    var hash = ToMD5(adapter.Name);
                    // Если текущий интерфейс равен предыдущему
                    if (hash == usedInterface)
                    {
                        // Используем для ключа его MAC
                        macKey.Append(adapter.GetPhysicalAddress().ToString());
                        break;
                    }
                }
            }
            catch
            {
                return "LorroTix MAC";
            }
            return macKey.ToString();
        }
        private string GetREGKEY()
        {
            // Opens or creates a subkey under the current user's SOFTWARE hive and returns a
            // fixed-name value from it. When that value is missing or empty, a new GUID string
            // passed through ClassSystem.ToBase64 is written and read back, so each user profile
            // keeps one random value across runs. Registry errors are not caught here.
            using (var cu = Registry.CurrentUser)
            {
                using (var rk = cu.CreateSubKey("SOFTWARE\\LorroTix"))
                {
                    var value = rk.GetValue("{E787D2EA-949B-4A05-A3C5-3A03CC071B93}", "").ToString();
                    if (value.Length == 0)
                    {
                        rk.SetValue("{E787D2EA-949B-4A05-A3C5-3A03CC071B93}", ClassSystem.ToBase64(Guid.NewGuid().ToString()));
                        value = rk.GetValue("{E787D2EA-949B-4A05-A3C5-3A03CC071B93}", "").ToString();
                    }
                    return value;
                }
            }
        }
        /// <summary>
        /// Получение ключа серийного номера
        /// </summary>
        /// <returns>Серийный номер лицензии</returns>
        private string GetSerialKey()
        {
            if (!string.IsNullOrEmpty(_serialKey))
                return _serialKey;
            try
            {
                // Exceptions from a missing file, section or entry, or from decoding, are
                // swallowed and leave _serialKey null.
                var fileIniDataParser = new FileIniDataParser();
                var iniData = fileIniDataParser.ReadFile(MainHelpers.Paths.FileRobotSetting);
                _serialKey = ClassSystem.FromBase64(iniData["Main"]["SerialKey"]);
            }
            catch { }
            return _serialKey;
        }
        /// <summary>
        /// Encodes the text with Encoding.Default (reached through ASCIIEncoding), hashes it and
        /// returns the 16 digest bytes as 32 hex characters. BitConverter gives pairs such as
        /// "AB-01-..." and the dashes are removed.
        /// </summary>
        private string ToMD5(string original)
        {
            byte[] originalBytes;
            byte[] encodedBytes;

            MD5CryptoServiceProvider md5 = new MD5CryptoServiceProvider();
            originalBytes = ASCIIEncoding.Default.GetBytes(original);
            encodedBytes = md5.ComputeHash(originalBytes);

            return BitConverter.ToString(encodedBytes).Replace("-", "").ToUpper();
        }
        /// <summary>
        /// Same hex formatting as the string overload, but it hashes the given bytes directly with
        /// no text encoding step.
        /// </summary>
        private string ToMD5(byte[] originalBytes)
        {
            byte[] encodedBytes;

            MD5CryptoServiceProvider md5 = new MD5CryptoServiceProvider();
            encodedBytes = md5.ComputeHash(originalBytes);

            return BitConverter.ToString(encodedBytes).Replace("-", "").ToUpper();
        }
        #endregion
    }
}
