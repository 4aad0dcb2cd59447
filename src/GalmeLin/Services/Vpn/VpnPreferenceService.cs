/*
 * Persists the last chosen VPN type as indented JSON in a fixed file under the user's local
 * application data folder. LoadAsync never throws: a missing, blank or unreadable file yields a
 * new VpnPreference whose LastSelected is VpnType's default value. SaveAsync creates the folder,
 * overwrites the whole file and reports any failure as false.
 */
using System;
using System.IO;
using System.Text.Json;
using System.Threading.Tasks;

namespace GalmeLin.Services.Vpn
{
    public sealed class VpnPreference
    {
        public VpnType LastSelected { get; set; }
        /// <summary>
        /// This defaults to the time the object is created, so an object from LoadAsync's fallback
        /// path carries the time it was built rather than a saved time.
        /// </summary>
        public DateTime UpdatedAt { get; set; } = DateTime.UtcNow;
    }

    public sealed class VpnPreferenceService
    {
        private static readonly string DataDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "GalmeLin", "Data");

        private static readonly string FilePath = Path.Combine(DataDir, "vpn-preference.json");

        private static readonly JsonSerializerOptions JsonOpts = new JsonSerializerOptions
        {
            WriteIndented = true,
        };

        public async Task<VpnPreference> LoadAsync()
        {
            try
            {
                if (!File.Exists(FilePath))
                {
                    return new VpnPreference();
                }

                string json = await File.ReadAllTextAsync(FilePath).ConfigureAwait(false);
                if (string.IsNullOrWhiteSpace(json))
                {
                    return new VpnPreference();
                }

                var pref = JsonSerializer.Deserialize<VpnPreference>(json, JsonOpts);
                // Deserialize returns null for a JSON null literal, and that case also falls back
                // to defaults.
                return pref ?? new VpnPreference();
            }
            catch
            {
                return new VpnPreference();
            }
        }

        public async Task<bool> SaveAsync(VpnType type)
        {
            try
            {
                Directory.CreateDirectory(DataDir);

                var pref = new VpnPreference
                {
                    LastSelected = type,
                    UpdatedAt = DateTime.UtcNow,
                };

                string json = JsonSerializer.Serialize(pref, JsonOpts);
                await File.WriteAllTextAsync(FilePath, json).ConfigureAwait(false);
                return true;
            }
            catch
            {
                return false;
            }
        }
    }
}
