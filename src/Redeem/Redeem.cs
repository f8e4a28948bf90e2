/*
 * Lets players on a multiplayer server exchange a code for a bundle of items. The `redeem` console
 * command sends the code to the server over a routed RPC. The server checks rate limits, the
 * active code list and the package list, marks the code in-flight and sends the item list to that
 * client. The client places the items and replies with an acknowledgement; only that
 * acknowledgement removes the code from code.active.yml, appends an audit line to code.claimed.yml
 * and returns a localized result. Server data lives in four text files, read by small line-based
 * parsers into static caches that a two-second poller reloads when file modification times
 * advance, with code.insert.yml acting as an all-or-nothing inbox for new codes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using ServerSync;
using UnityEngine;

namespace Redeem
{
    /// <summary>
    /// All redemption state is static, so the data caches, RPC handlers and anti-flood tables are
    /// shared by every instance; the instance itself owns only the Harmony object, the coroutines
    /// and the config watcher.
    /// </summary>
    [BepInPlugin(ModGUID, ModName, ModVersion)]
    [BepInDependency("org.bepinex.helpers.ServerSync", BepInDependency.DependencyFlags.SoftDependency)]
    public class RedeemPlugin : BaseUnityPlugin
    {
        #region ========================= AUTORIA / GUID =========================

        // Alterar ModGUID quebra a identidade do mod.
        public const string ModGUID = "caldebex.Redeem";
        public const string ModName = "Redeem";
        /// <summary>
        /// SetupServerSync passes the plugin metadata version as both CurrentVersion and
        /// MinimumRequiredVersion, so a client reporting an older version falls below the minimum
        /// ServerSync accepts.
        /// </summary>
        public const string ModVersion = "1.1.4";

        /// <summary>
        /// Localization loads on every Awake, before the guard. Everything after the guard
        /// (ServerSync binding, Harmony patches, the single save, the watcher and both coroutines)
        /// runs only for the first instance in the process, because _bootstrapped is static.
        /// </summary>
        private void Awake()
        {
            LocalizationManager.Localizer.Load();

            // A second instance returns here, so patches are never applied twice and Log keeps the
            // first instance's logger.
            if (_bootstrapped)
                return;

            // Log is static so static helpers called from RPC handlers and coroutines can write
            // without an instance.
            Log = Logger;

            // Suspende a escrita automática do .cfg durante o bootstrap.
            bool prevSaveOnSet = Config.SaveOnConfigSet;
            Config.SaveOnConfigSet = false;
            try
            {
                SetupServerSync();
                _harmony.PatchAll();
                // _bootstrapped is set only after PatchAll returns; if either call throws, the
                // finally still restores the save flag, and the exception leaves Awake before the
                // save, the watcher and the pollers.
                _bootstrapped = true;
            }
            finally
            {
                Config.SaveOnConfigSet = prevSaveOnSet;
            }

            // One explicit write after binding, done before the watcher exists so this save cannot
            // schedule a reload of the file just written.
            Config.Save();

            SetupConfigWatcher();

            // Both coroutines loop for the life of this component. FilePoller does no file work
            // until EnsureServerData sees a multiplayer server, so on clients it only ticks every
            // 2 s.
            StartCoroutine(FilePoller());
            // Prunes old entries from _recentClaimed once per second.
            StartCoroutine(RecentClaimedSweeper());
        }

        private static bool _bootstrapped;

        /// <summary>
        /// Clearing _watcherReady first makes an event still being dispatched return early in
        /// OnConfigFileChanged instead of starting a coroutine on a component being destroyed.
        /// </summary>
        private void OnDestroy()
        {
            _watcherReady = false;
            _configWatcher?.Dispose();
            _configWatcher = null;
        }

        #endregion

        #region ==================== CONFIGURAÇÃO (ServerSync) ===================

        /// <summary>
        /// Minimum gap in seconds between two requests from one peer in HandleRedeemServer; e.g. a
        /// request 2 s after the previous accepted one gets the retry token.
        /// </summary>
        private const float DebounceSeconds = 2.5f;
        /// <summary>
        /// Added to the drop height in OnRpcGiveItems_Client when a stack does not fit and falls to
        /// the ground in front of the player.
        /// </summary>
        private const float SpawnYOffset = 0.5f; // 0.5 = chão

        // ---------------- ANTI-FLOOD ----------------
        // Janela em segundos para contar tentativas por peer (5 min).
        private const int AttemptWindowSeconds = 300;

        // Tentativas máximas por peer dentro da janela.
        private const int MaxAttemptsPerWindow = 5;

        // Bloqueio automático após exceder o limite (15 min).
        private const int BlockSeconds = 900;

        // Tamanho máximo aceito para code/package em requisições, arquivos YAML e
        // auditoria. Evita payloads artificiais que poderiam inflar memória ou logs.
        private const int MaxCodeLength = 128;

        // Janela (em dias) que um código redimido fica na memória de _recentClaimed.
        // Depois desse prazo, cai da memória mas continua no arquivo code.claimed.yml.
        private const int RecentClaimedTtlDays = 7;

        #region Configuração persistida

        /// <summary>
        /// ServerSync registration; the only entry this code attaches to it is the locking flag
        /// bound in SetupServerSync.
        /// </summary>
        internal static ConfigSync ConfigSync;
        private static ConfigEntry<bool> _serverConfigLocked;

        /// <summary>
        /// Passed as the tag of a ConfigDescription; configuration manager tools read a field named
        /// Browsable from the tag, so false hides the lock entry from their UI.
        /// </summary>
        private class ConfigurationManagerAttributes
        {
            public bool? Browsable = false;
        }

        #endregion

        #region File watcher: recarrega o .cfg quando alterado fora do jogo

        private FileSystemWatcher _configWatcher;
        /// <summary>
        /// Stopwatch tick count, not a DateTime: ReloadConfigAfterQuietPeriod divides tick
        /// differences by Stopwatch.Frequency to get seconds.
        /// </summary>
        private long _lastCfgWrite;
        /// <summary>
        /// Keeps at most one reload coroutine alive; later events only push _lastCfgWrite forward.
        /// </summary>
        private bool _reloadScheduled;
        /// <summary>
        /// Gates event handling and ends the reload loop once the watcher is torn down or failed to
        /// start.
        /// </summary>
        private bool _watcherReady;

        #endregion

        /// <summary>
        /// ModRequired tells ServerSync the plugin must be present on connecting clients; the lock
        /// entry registered below is the one ServerSync consults for locking.
        /// </summary>
        public void SetupServerSync()
        {
            ConfigSync = new ConfigSync(Info.Metadata.GUID)
            {
                DisplayName = Info.Metadata.Name,
                CurrentVersion = Info.Metadata.Version.ToString(),
                MinimumRequiredVersion = Info.Metadata.Version.ToString(),
                ModRequired = true
            };

            // Defaults to true; the tag hides it from configuration manager UIs so it is changed
            // only by editing the .cfg.
            _serverConfigLocked = Config.Bind(
                "01 - General",
                "LockConfiguration",
                true,
                new ConfigDescription(
                    "If true, the server locks synchronized configs.",
                    null,
                    new ConfigurationManagerAttributes { Browsable = false }
                )
            );

            ConfigSync.AddLockingConfigEntry(_serverConfigLocked);
        }

        /// <summary>
        /// Watches only the plugin's own .cfg in its folder. SynchronizingObject hands events to
        /// BepInEx's main-thread helper, so OnConfigFileChanged can call StartCoroutine. Any setup
        /// failure disposes the watcher and logs that auto-reload is unavailable; Awake carries on.
        /// </summary>
        private void SetupConfigWatcher()
        {
            try
            {
                _watcherReady = false;
                // Disposing a previous watcher makes a repeated call replace it rather than leave
                // two watchers raising events.
                _configWatcher?.Dispose();

                string dir = Path.GetDirectoryName(Config.ConfigFilePath);
                string file = Path.GetFileName(Config.ConfigFilePath);

                _configWatcher = new FileSystemWatcher(dir, file)
                {
                    IncludeSubdirectories = false,
                    NotifyFilter = NotifyFilters.FileName | NotifyFilters.Size | NotifyFilters.LastWrite,
                    SynchronizingObject = ThreadingHelper.SynchronizingObject
                };
                // Changed, Created and Renamed share one handler because an editor can save by
                // rewriting in place or by replacing the file.
                _configWatcher.Changed += OnConfigFileChanged;
                _configWatcher.Created += OnConfigFileChanged;
                _configWatcher.Renamed += OnConfigFileChanged;
                _configWatcher.Error += (_, a) => Logger.LogWarning(string.Format("Configuration watcher failed: {0}", a.GetException()));

                // Set before EnableRaisingEvents so the very first event is not dropped by the
                // guard in OnConfigFileChanged.
                _watcherReady = true;
                _configWatcher.EnableRaisingEvents = true;
            }
            catch (Exception ex)
            {
                _watcherReady = false;
                _configWatcher?.Dispose();
                _configWatcher = null;
                Logger.LogWarning(string.Format("Automatic configuration reload is unavailable: {0}", ex));
            }
        }

        /// <summary>
        /// Every event refreshes the quiet-period timestamp; only the first event of a burst starts
        /// a coroutine. E.g. three Changed events 100 ms apart produce one reload about 0.75 s
        /// after the last of them.
        /// </summary>
        private void OnConfigFileChanged(object sender, FileSystemEventArgs args)
        {
            if (!_watcherReady)
                return;

            _lastCfgWrite = Stopwatch.GetTimestamp();

            if (_reloadScheduled)
                return;

            _reloadScheduled = true;
            StartCoroutine(ReloadConfigAfterQuietPeriod());
        }

        /// <summary>
        /// Waits for 0.75 s with no new event, then reloads the .cfg with saving suspended. Up to 3
        /// attempts: an IOException, such as the file still being held by the editor, restarts the
        /// quiet wait and tries again; success or any other exception ends the loop. The outer
        /// finally clears _reloadScheduled however the coroutine ends, so the next event can
        /// schedule again.
        /// </summary>
        private System.Collections.IEnumerator ReloadConfigAfterQuietPeriod()
        {
            try
            {
                for (int attempt = 0; attempt < 3 && _watcherReady; attempt++)
                {
                    // Yields one frame at a time; e.g. with a Frequency of 10,000,000 a gap of
                    // 5,000,000 ticks is 0.5 s, so the loop keeps waiting.
                    while (_watcherReady && (Stopwatch.GetTimestamp() - _lastCfgWrite) / (double)Stopwatch.Frequency < 0.75)
                        yield return null;
                    if (!_watcherReady)
                        yield break;

                    // Once a ZNet exists, only the server reloads and a connected client ends
                    // here; before any ZNet exists, such as in the main menu, the reload goes
                    // ahead.
                    if (ZNet.instance != null && !ZNet.instance.IsServer())
                        yield break;

                    bool saveOnSet = Config.SaveOnConfigSet;
                    bool retry = false;
                    try
                    {
                        // Saving stays off during Reload so applying the values read from disk
                        // does not write the file back and raise another watcher event.
                        Config.SaveOnConfigSet = false;
                        Config.Reload();
                    }
                    catch (IOException error)
                    {
                        retry = true;
                        // Only the third failed attempt is logged; earlier IO failures retry
                        // silently.
                        if (attempt == 2)
                            Logger.LogWarning(string.Format("Configuration could not be read after 3 attempts: {0}", error));
                    }
                    catch (Exception error)
                    {
                        Logger.LogError(string.Format("Configuration reload failed: {0}", error));
                    }
                    finally
                    {
                        Config.SaveOnConfigSet = saveOnSet;
                    }

                    if (!retry)
                        yield break;

                    // Restarting the quiet period gives the other program another 0.75 s before
                    // the next attempt.
                    _lastCfgWrite = Stopwatch.GetTimestamp();
                }
            }
            finally
            {
                _reloadScheduled = false;
            }
        }

        /// <summary>
        /// ToList snapshots the entries so removing from _recentClaimed inside the loop does not
        /// invalidate the enumeration. Once a code drops out, a request for it gets the not-found
        /// reply instead of already-claimed.
        /// </summary>
        private System.Collections.IEnumerator RecentClaimedSweeper()
        {
            var wait = new WaitForSeconds(1f);
            while (true)
            {
                // E.g. with the 7-day TTL, a claim stamped 8 days ago is older than the cutoff and
                // is removed, while one stamped 6 days ago stays.
                DateTime claimedCutoff = DateTime.UtcNow.AddDays(-RecentClaimedTtlDays);
                foreach (KeyValuePair<string, DateTime> entry in _recentClaimed.ToList())
                {
                    if (entry.Value < claimedCutoff)
                        _recentClaimed.Remove(entry.Key);
                }

                yield return wait;
            }
        }

        #endregion

        #region ======================== MODELOS / CONFIG FILES =====================

        /// <summary>
        /// Package id to definition, compared case-insensitively, so a code naming 'Starter'
        /// resolves the package 'starter'.
        /// </summary>
        private sealed class PackagesData
        {
            public Dictionary<string, PackageDef> Packages = new Dictionary<string, PackageDef>(StringComparer.OrdinalIgnoreCase);
        }

        private sealed class PackageDef
        {
            public string Id = "";
            /// <summary>
            /// LoadPackagesYml refuses a package whose list ends up empty.
            /// </summary>
            public List<ItemDef> Items = new List<ItemDef>();
        }

        /// <summary>
        /// Defaults match the defaults GetIntField is given by the parser: Amount 1, Quality 1,
        /// Variant 0.
        /// </summary>
        private sealed class ItemDef
        {
            public string Prefab = "";
            public int Amount = 1;
            public int Quality = 1;
            public int Variant = 0;
        }

        /// <summary>
        /// Keys compare case-insensitively, so a typed 'abcd-1234-start' finds 'ABCD-1234-START'.
        /// </summary>
        private sealed class CodesData
        {
            // code -> info
            public Dictionary<string, CodeInfo> Codes = new Dictionary<string, CodeInfo>(StringComparer.OrdinalIgnoreCase);
        }

        private sealed class CodeInfo
        {
            public string Code = "";
            /// <summary>
            /// A package id resolved against _packages only when a code is inserted or redeemed,
            /// not when code.active.yml is loaded.
            /// </summary>
            public string Package = "";
        }

        /// <summary>
        /// All data files sit in Redeem_data under BepInEx's config folder; each path is recomputed
        /// on every access.
        /// </summary>
        private static string DataFolder => Path.Combine(Paths.ConfigPath, "Redeem_data");
        private static string PackagesPath => Path.Combine(DataFolder, PackagesFile);
        private static string CodesActivePath => Path.Combine(DataFolder, CodesActiveFile);
        private static string CodesClaimedPath => Path.Combine(DataFolder, CodesClaimedFile);
        private static string CodeInsertPath => Path.Combine(DataFolder, CodeInsertFile);

        private const string PackagesFile = "packages.yml";
        private const string CodesActiveFile = "code.active.yml";
        private const string CodesClaimedFile = "code.claimed.yml";
        private const string CodeInsertFile = "code.insert.yml";

        /// <summary>
        /// Both caches are replaced wholesale on a successful parse; a failed parse leaves the
        /// previous object in use.
        /// </summary>
        private static PackagesData _packages = new PackagesData();
        private static CodesData _codes = new CodesData();
        /// <summary>
        /// DateTime.MinValue means nothing has been read, so any existing file's mtime counts as
        /// newer and TryReloadCodes reads it.
        /// </summary>
        private static DateTime _codesLastWriteUtc = DateTime.MinValue;

        // Timestamps independentes do poll: packages.yml e code.insert.yml têm seu
        // próprio ciclo de mtime, separado do de code.active.yml (_codesLastWriteUtc).
        private static DateTime _pollPackagesLastWriteUtc = DateTime.MinValue;
        private static DateTime _pollInsertLastWriteUtc = DateTime.MinValue;

        // Exemplos iniciais. O utilizador editará os arquivos depois.
        private static string SamplePackagesYml() =>
            "# Redeem - packages.yml (example)\r\n" +
            "Packages:\r\n" +
            "  - Id: starter\r\n" +
            "    Items:\r\n" +
            "      - Prefab: Coins, Amount: 500\r\n" +
            "      - Prefab: Wood, Amount: 100\r\n" +
            "      - Prefab: Stone, Amount: 100\r\n" +
            "  - Id: vip_bundle\r\n" +
            "    Items:\r\n" +
            "      - Prefab: Coins, Amount: 5000\r\n" +
            "      - Prefab: Bronze, Amount: 20\r\n" +
            "      - Prefab: SwordIron, Amount: 1, Quality: 3\r\n";

        /// <summary>
        /// Written only when code.active.yml is missing; both sample codes name ids that
        /// SamplePackagesYml defines, so the two samples parse and resolve together.
        /// </summary>
        private static string SampleCodesYml() =>
            "# Redeem - code.active (example)\r\n" +
            "Codes:\r\n" +
            "  - Code: ABCD-1234-START\r\n" +
            "    Package: starter\r\n" +
            "  - Code: VIP-ONLY-9999\r\n" +
            "    Package: vip_bundle\r\n";

        // Evita tocar diretório/arquivos em cliente ou em single-player.
        private static bool IsRedeemServer() => ZNet.instance != null && ZNet.instance.IsServer() && !ZNet.IsSinglePlayer;

        // A ZNet da sessão atual é um lease: quando ela termina, o cache é recarregado na próxima.
        private static bool EnsureServerData()
        {
            // False on clients, in single-player and before a ZNet exists, so callers skip all
            // file work there.
            if (!IsRedeemServer())
                return false;
            // Same ZNet as the last load: the cache is current and the poller takes care of later
            // edits.
            if (ReferenceEquals(_serverDataSession, ZNet.instance))
                return true;

            _serverDataSession = ZNet.instance;
            // Resetting the code mtime makes the TryReloadCodes inside LoadAll reread
            // code.active.yml for the new session even if the file is unchanged since the previous
            // one.
            _codesLastWriteUtc = DateTime.MinValue;
            Directory.CreateDirectory(DataFolder);
            EnsureSampleFiles(); // se faltarem, cria exemplos
            LoadAll();
            return true;
        }

        /// <summary>
        /// Creates only files that are missing and never overwrites one; code.claimed.yml starts
        /// empty, which ReadClaimedLines reads as no claims.
        /// </summary>
        private static void EnsureSampleFiles()
        {
            if (!File.Exists(PackagesPath))
                File.WriteAllText(PackagesPath, SamplePackagesYml(), System.Text.Encoding.UTF8);

            if (!File.Exists(CodesActivePath))
                File.WriteAllText(CodesActivePath, SampleCodesYml(), System.Text.Encoding.UTF8);

            if (!File.Exists(CodesClaimedPath))
                File.WriteAllText(CodesClaimedPath, string.Empty, System.Text.Encoding.UTF8);

            if (!File.Exists(CodeInsertPath))
            {
                // On a fresh folder this starter code names 'starter', which the sample packages
                // define, so the TryProcessSingleInsert in LoadAll applies it to code.active.yml
                // at once and rewrites this file with the empty template.
                const string template =
                    "# Redeem - code.insert.yml\r\n" +
                    "# Edite a seção Codes e SALVE o arquivo para aplicar.\r\n" +
                    "# Se houver QUALQUER erro (duplicata em active, pacote inexistente, formato inválido),\r\n" +
                    "# nada é aplicado e este arquivo permanece intacto.\r\n" +
                    "\r\n" +
                    "Codes:\r\n" +
                    "  - Code: NEW-EXAMPLE-0001\r\n" +
                    "    Package: starter\r\n";
                File.WriteAllText(CodeInsertPath, template, System.Text.Encoding.UTF8);
            }
        }

        // Erros de I/O, permissão ou formato YAML — erros de programação (NullRef, etc.)
        // não são capturados.
        private static bool IsFileError(Exception ex) =>
            ex is IOException || ex is UnauthorizedAccessException || ex is FormatException;

        /// <summary>
        /// The order matters: packages load first because TryProcessSingleInsert checks package ids
        /// against _packages; codes load before the insert so clashes with active codes are caught;
        /// ReindexClaimedFromFile rebuilds the already-claimed lookup before any insert is checked.
        /// </summary>
        private static void LoadAll()
        {
            // _packages e _codes são loads INDEPENDENTES: o poll (FilePoller) dispara ReloadPackages
            // e TryReloadCodes em ciclos de mtime separados, e TryProcessSingleInsert acrescenta códigos
            // validados em _codes.
            ReloadPackages();
            TryReloadCodes();
            ReindexClaimedFromFile();
            TryProcessSingleInsert();
        }

        /// <summary>
        /// The mtime is recorded before parsing, so a broken packages.yml is not reparsed on every
        /// poll; it is tried again only after the file changes. On failure the previous _packages
        /// stays in effect.
        /// </summary>
        private static void ReloadPackages()
        {
            _pollPackagesLastWriteUtc = GetLastWriteUtcSafe(PackagesPath);
            try
            {
                _packages = LoadPackagesYml(PackagesPath);
            }
            catch (Exception ex) when (IsFileError(ex))
            {
                Log.LogError("packages.yml was not loaded: " + ex.Message);
            }
        }

        /// <summary>
        /// Reads code.active.yml only when its mtime is newer than the last one seen. The mtime is
        /// stored before parsing, so a file with a format error is logged once and skipped until
        /// edited again, while the last good _codes keeps serving requests.
        /// </summary>
        private static void TryReloadCodes()
        {
            DateTime dt = GetLastWriteUtcSafe(CodesActivePath);
            if (dt <= _codesLastWriteUtc)
                return;

            _codesLastWriteUtc = dt;
            try
            {
                _codes = LoadCodesYml(CodesActivePath);
            }
            catch (Exception ex) when (IsFileError(ex))
            {
                Log.LogError("code.active.yml was not loaded: " + ex.Message);
            }
        }

        /// <summary>
        /// Every 2 s on the server, EnsureServerData loads everything for a new session, then each
        /// file is compared against its own stored mtime. A deleted file reads as
        /// DateTime.MinValue, which is never newer, so deleting a file leaves its cache as it was.
        /// </summary>
        private System.Collections.IEnumerator FilePoller()
        {
            var wait = new WaitForSeconds(2f);
            while (true)
            {
                // _packages e _codes: dois ciclos de hot-reload INDEPENDENTES (mtime
                // separado), para reler packages.yml sem tocar _codes e vice-versa.
                if (EnsureServerData())
                {
                    if (GetLastWriteUtcSafe(PackagesPath) > _pollPackagesLastWriteUtc)
                        ReloadPackages();

                    // No mtime check here because TryReloadCodes makes its own.
                    TryReloadCodes();

                    if (GetLastWriteUtcSafe(CodeInsertPath) > _pollInsertLastWriteUtc)
                        TryProcessSingleInsert();
                }
                yield return wait;
            }
        }

        #endregion

        #region ================= INSERÇÃO ATÔMICA (code.insert.yml) ==================

        // Rejeição de insert não incrementa nenhum cooldown nem bloqueio — a checagem do
        // claimed é só leitura.
        private static void RejectInsert(string reason)
        {
            // Only logs and changes no state, so each caller returns right after it, leaving
            // _codes and the insert file as they were.
            Log.LogWarning("code.insert.yml was not applied: " + reason);
        }

        // Modo inserção. Se code.insert.yml tiver códigos:
        // valida TODOS (duplicata ativa, em code.claimed.yml, pacote inexistente) -> se qualquer
        // um falhar: rejeita TODO o insert (nada aplicado, arquivo INTACTO);
        // se todos passarem: aplica em code.active.yml (grava active + atualiza _codes em
        // memória, sem esperar o mtime poll) e esvazia code.insert.yml.
        private static void TryProcessSingleInsert()
        {
            // The mtime is taken first so a rejected file is not checked again on every poll;
            // saving it again triggers a new attempt.
            _pollInsertLastWriteUtc = GetLastWriteUtcSafe(CodeInsertPath);
            if (!File.Exists(CodeInsertPath))
                return;

            CodesData parsed;
            try
            {
                parsed = LoadCodesYml(CodeInsertPath);
            }
            catch (Exception ex) when (IsFileError(ex))
            {
                RejectInsert(ex.Message);
                return;
            }

            // An empty Codes section is the idle state after a successful apply, so it ends
            // without a log line.
            if (parsed.Codes.Count == 0)
                return;

            // Duplicates inside the insert file itself are already refused by LoadCodesYml, so
            // only clashes with active codes are checked here.
            foreach (string code in parsed.Codes.Keys)
            {
                // E.g. '- Code:    ' matches the parser's (.+) with spaces only and trims to an
                // empty key.
                if (string.IsNullOrWhiteSpace(code))
                {
                    RejectInsert("a code is empty.");
                    return;
                }

                if (_codes.Codes.ContainsKey(code))
                {
                    RejectInsert(string.Format("code '{0}' is already active.", code));
                    return;
                }
            }

            // Uma falha de I/O/parse aqui vira rejeição controlada — nunca deixa a exceção
            // escapar do poll.
            try
            {
                string claimedCode;
                // Only the insert file's codes are looked for, and the scan stops at the first
                // match, which the warning names.
                if (ClaimedFileContainsAny(parsed.Codes.Keys, out claimedCode))
                {
                    RejectInsert(string.Format("code '{0}' was already redeemed.", claimedCode));
                    return;
                }
            }
            catch (Exception ex) when (IsFileError(ex))
            {
                RejectInsert("code.claimed.yml could not be read: " + ex.Message);
                return;
            }

            // Lookup is case-insensitive, so 'Starter' passes for a package 'starter'; the stored
            // code keeps the spelling from the insert file.
            foreach (CodeInfo info in parsed.Codes.Values)
            {
                if (!_packages.Packages.ContainsKey(info.Package))
                {
                    RejectInsert(string.Format("package '{0}' of code '{1}' does not exist.", info.Package, info.Code));
                    return;
                }
            }

            // Every check has passed. The entries go into _codes before saving because
            // SaveCodesAtomic writes out the whole dictionary.
            foreach (CodeInfo info in parsed.Codes.Values)
                _codes.Codes[info.Code] = new CodeInfo { Code = info.Code, Package = info.Package };

            try
            {
                SaveCodesAtomic();
            }
            catch (Exception ex) when (IsFileError(ex))
            {
                // Removing by key returns _codes exactly to its earlier state, since the check
                // above showed none of these keys was already active.
                foreach (string code in parsed.Codes.Keys)
                    _codes.Codes.Remove(code);
                RejectInsert("code.active.yml could not be saved: " + ex.Message);
                return;
            }

            try
            {
                // A header with an empty Codes section, which LoadCodesYml parses as zero codes,
                // so the next poll ends at the empty-section check.
                const string template =
                    "# Redeem - code.insert.yml\r\n" +
                    "# Edite a seção Codes e SALVE o arquivo para aplicar.\r\n" +
                    "Codes:\r\n";
                File.WriteAllText(CodeInsertPath, template, System.Text.Encoding.UTF8);
                // Storing the new mtime keeps the poller from reading back the file just written.
                _pollInsertLastWriteUtc = GetLastWriteUtcSafe(CodeInsertPath);
            }
            catch (Exception ex) when (IsFileError(ex))
            {
                // Insert já aplicado e persistido em code.active.yml; não conseguir esvaziar
                // o arquivo de inserção não desfaz um insert válido.
                Log.LogWarning("code.insert.yml was applied but could not be cleared: " + ex.Message);
            }
        }

        #endregion

        #region =============================== I/O ============================

        // Escrita via .tmp + Replace para evitar arquivo parcial se o processo morrer no meio.
        // Cria .bak como rollback de conveniência.
        private static void RetryFileWrite(Action write)
        {
            // Runs the write up to 3 times, sleeping 50 ms after the first IO or access failure
            // and 100 ms after the second; the third failure is rethrown to the caller. Any other
            // exception type passes straight through. The sleep blocks the calling thread.
            int attempt = 0;
            while (true)
            {
                try
                {
                    write();
                    return;
                }
                catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
                {
                    attempt++;
                    if (attempt >= 3)
                        throw;
                    System.Threading.Thread.Sleep(attempt == 1 ? 50 : 100);
                }
            }
        }

        /// <summary>
        /// The content is built once, outside the retry, so every attempt writes the same snapshot
        /// of _codes. With an existing target, File.Replace swaps the .tmp in and keeps the
        /// previous content as .bak; on a first save Move puts it in place. Throws once retries are
        /// used up, and both callers then restore _codes themselves.
        /// </summary>
        private static void SaveCodesAtomic()
        {
            var target = CodesActivePath;
            var tmp = target + ".tmp";
            var bak = target + ".bak";

            string content = DumpCodesYml(_codes);
            RetryFileWrite(() =>
            {
                File.WriteAllText(tmp, content, System.Text.Encoding.UTF8);
                if (File.Exists(target))
                    File.Replace(tmp, target, bak);
                else
                    File.Move(tmp, target);
            });

            // Reset do poll baseado em mtime: o próximo TryReloadCodes não re-dispara sozinho.
            _codesLastWriteUtc = GetLastWriteUtcSafe(target);
        }

        /// <summary>
        /// Builds a case-insensitive set of the candidate codes, blank ones dropped, and scans the
        /// claimed log once, returning the first logged code found in the set. Read errors
        /// propagate so the caller can turn them into a rejection.
        /// </summary>
        private static bool ClaimedFileContainsAny(IEnumerable<string> codes, out string foundCode)
        {
            foundCode = "";
            if (!File.Exists(CodesClaimedPath))
                return false;

            HashSet<string> wanted = new HashSet<string>(
                codes.Where(c => !string.IsNullOrWhiteSpace(c)),
                StringComparer.OrdinalIgnoreCase);
            // Nothing to look for, so the file is never opened.
            if (wanted.Count == 0)
                return false;

            // Streaming linha a linha (sem File.ReadAllLines inteiro): o arquivo cresce a
            // cada resgate ao longo do tempo.
            foreach ((string code, string _) in ReadClaimedLines())
            {
                if (wanted.Contains(code))
                {
                    foundCode = code;
                    return true;
                }
            }
            return false;
        }

        // Streaming de code.claimed.yml, uma tupla (Code, Timestamp) por linha bem formada.
        // Formato: data(ISO-8601-u) \t Code \t Package \t Jogador, UTF-8.
        private static IEnumerable<(string Code, string Timestamp)> ReadClaimedLines()
        {
            // FileShare.ReadWrite lets AppendClaimedAtomic append while a reader is open. The
            // iterator is lazy: the file stays open until the caller stops enumerating, and an
            // early return from a foreach disposes it. Blank lines, lines with fewer than two tab
            // fields and lines with an empty code are skipped, so a hand-edited or cut-off line
            // does not stop the scan.
            using (var fs = new FileStream(CodesClaimedPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (var sr = new StreamReader(fs, System.Text.Encoding.UTF8, true, 8192))
            {
                string line;
                while ((line = sr.ReadLine()) != null)
                {
                    if (string.IsNullOrWhiteSpace(line))
                        continue;

                    string[] parts = line.Split('\t');
                    if (parts.Length < 2)
                        continue;

                    string code = parts[1].Trim();
                    if (code.Length == 0)
                        continue;

                    // Yields the code field and the raw timestamp field; the package and player
                    // fields are not read here.
                    yield return (code, parts[0].Trim());
                }
            }
        }

        /// <summary>
        /// DateTime.MinValue stands for a missing or unreadable file, and every mtime comparison in
        /// the poll treats it as not newer.
        /// </summary>
        private static DateTime GetLastWriteUtcSafe(string path)
        {
            try
            {
                return File.Exists(path) ? File.GetLastWriteTimeUtc(path) : DateTime.MinValue;
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                return DateTime.MinValue;
            }
        }

        // Acrescenta uma linha de auditoria com a hora UTC do servidor; os campos são
        // sanitizados mesmo fora do cliente oficial.
        private static void AppendClaimedAtomic(string code, string package, string playerName)
        {
            // Each field loses control characters, tabs and newlines, so the written line always
            // has four tab-separated fields that ReadClaimedLines can split.
            code = SanitizeField(code, MaxCodeLength);
            package = SanitizeField(package, MaxCodeLength);
            playerName = SanitizeField(playerName, 64);

            // The 'u' format with the invariant culture writes a sortable UTC time ending in Z,
            // which ReindexClaimedFromFile parses back as UTC. Lines end with a bare newline.
            string line = string.Format(
                CultureInfo.InvariantCulture,
                "{0:u}\t{1}\t{2}\t{3}\n",
                DateTime.UtcNow,
                code,
                package,
                playerName);

            // AppendAllText creates the file when it is missing; failures are retried as
            // RetryFileWrite describes.
            RetryFileWrite(() => File.AppendAllText(CodesClaimedPath, line, System.Text.Encoding.UTF8));
        }

        // Repovoa _recentClaimed a partir do histórico em code.claimed.yml.
        private static void ReindexClaimedFromFile()
        {
            // A missing file leaves _recentClaimed as it is instead of clearing it.
            if (!File.Exists(CodesClaimedPath))
                return;

            _recentClaimed.Clear();
            try
            {
                foreach ((string code, string ts) in ReadClaimedLines())
                {
                    // A timestamp that fails to parse counts as claimed now, so the entry lives
                    // the full TTL from this load. A later line for the same code overwrites the
                    // earlier one.
                    DateTime when = DateTime.TryParse(ts, CultureInfo.InvariantCulture,
                        DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out DateTime parsed)
                        ? parsed
                        : DateTime.UtcNow;

                    _recentClaimed[code] = when;
                }
            }
            catch (Exception ex) when (IsFileError(ex))
            {
                // A read error keeps whatever entries were read before it.
                Log.LogWarning("code.claimed.yml could not be read: " + ex.Message);
            }
        }

        /// <summary>
        /// Line numbers are 1-based because callers pass index + 1.
        /// </summary>
        private static FormatException LineError(int lineNumber, string message)
        {
            return new FormatException($"line {lineNumber}: {message}");
        }

        // Parser restrito ao schema: exige Packages/Id/Items com chave exata.
        private static PackagesData LoadPackagesYml(string path)
        {
            // No YAML library is used: each line is tab-expanded and trimmed, so indentation is
            // ignored and structure comes only from line order: the Packages header, a '- Id:'
            // line opening a package, an Items line, then one '- Prefab:' line per item. Any
            // out-of-place line throws FormatException with its line number, and the caller keeps
            // the old data.
            PackagesData data = new PackagesData();
            if (!File.Exists(path))
                throw new FileNotFoundException("file is missing.", path);

            string[] lines = File.ReadAllLines(path);
            PackageDef current = null;
            bool foundHeader = false;
            bool inItems = false;

            for (int index = 0; index < lines.Length; index++)
            {
                int lineNumber = index + 1;
                string line = lines[index].Replace("\t", "    ").Trim();

                if (line.StartsWith("#") || line.Length == 0)
                    continue;

                // A repeated Packages header closes the current package, so the lines after it
                // need a new '- Id:'.
                if (line.StartsWith("Packages:", StringComparison.OrdinalIgnoreCase))
                {
                    foundHeader = true;
                    inItems = false;
                    current = null;
                    continue;
                }

                if (!foundHeader)
                    throw LineError(lineNumber, "expected 'Packages:' header.");

                // '-+' accepts one or more dashes and the id is the rest of the line, trimmed;
                // e.g. '- Id: vip_bundle' gives 'vip_bundle'.
                Match packageMatch = Regex.Match(line, @"^-+\s*Id\s*:\s*(.+)$", RegexOptions.IgnoreCase);
                if (packageMatch.Success)
                {
                    current = new PackageDef { Id = packageMatch.Groups[1].Value.Trim() };
                    // The dictionary is case-insensitive, so 'Starter' and 'starter' count as
                    // duplicates.
                    if (data.Packages.ContainsKey(current.Id))
                        throw LineError(lineNumber, $"duplicated package '{current.Id}'.");
                    data.Packages[current.Id] = current;
                    inItems = false;
                    continue;
                }

                if (current == null)
                    throw LineError(lineNumber, "entry outside a package.");

                // Items must follow the Id line; an item line before it fails the inItems check
                // below.
                if (line.StartsWith("Items:", StringComparison.OrdinalIgnoreCase))
                {
                    inItems = true;
                    continue;
                }

                if (!inItems)
                    throw LineError(lineNumber, "expected 'Items:' header.");

                // The prefab is the text up to the first comma or the end of the line; e.g. '-
                // Prefab: SwordIron, Amount: 1, Quality: 3' gives 'SwordIron', and GetIntField
                // then finds Amount 1 and Quality 3 and defaults Variant to 0.
                Match itemMatch = Regex.Match(line, @"^-\s*Prefab\s*:\s*([^,]+)(?:,|$)",
                    RegexOptions.IgnoreCase);
                if (!itemMatch.Success)
                    throw LineError(lineNumber, "invalid item, expected '- Prefab: Name, Amount: N'.");

                ItemDef item = new ItemDef { Prefab = itemMatch.Groups[1].Value.Trim() };
                item.Amount = GetIntField(line, "Amount", 1, lineNumber);
                item.Quality = GetIntField(line, "Quality", 1, lineNumber);
                item.Variant = GetIntField(line, "Variant", 0, lineNumber);
                // Ranges are checked per item, so one bad item fails the whole file, not just its
                // package.
                if (item.Amount < 1 || item.Quality < 1 || item.Variant < 0)
                    throw LineError(lineNumber, "Amount and Quality must be at least 1 and Variant at least 0.");
                current.Items.Add(item);
            }

            if (!foundHeader)
                throw new FormatException("'Packages:' header is missing.");

            // A package declared with no item lines also fails the whole file.
            PackageDef empty = data.Packages.Values.FirstOrDefault(package => package.Items.Count == 0);
            if (empty != null)
                throw new FormatException($"package '{empty.Id}' has no items.");

            return data;
        }

        /// <summary>
        /// Looks for 'key: value' at the start of the line or after a comma, case-insensitive, with
        /// the value running to the next comma. An absent key returns the default; a present value
        /// that is not an integer throws, e.g. 'Amount: ten', 'Amount: 1.5' or a number beyond the
        /// int range.
        /// </summary>
        private static int GetIntField(string line, string key, int def, int lineNumber)
        {
            Match match = Regex.Match(line, @"(?:^|,)\s*" + Regex.Escape(key) + @"\s*:\s*([^,]+)",
                RegexOptions.IgnoreCase);
            if (!match.Success)
                return def;

            if (int.TryParse(match.Groups[1].Value.Trim(), NumberStyles.Integer,
                CultureInfo.InvariantCulture, out int value))
                return value;

            throw LineError(lineNumber, $"invalid number in '{key}'.");
        }

        /// <summary>
        /// Same line rules as LoadPackagesYml: after the Codes header, '- Code: X' opens an entry
        /// and a 'Package: y' line sets its package, a later Package line overwriting an earlier
        /// one for the same code. Codes longer than MaxCodeLength, duplicate codes and codes left
        /// without a package fail the whole file.
        /// </summary>
        private static CodesData LoadCodesYml(string path)
        {
            CodesData data = new CodesData();
            if (!File.Exists(path))
                throw new FileNotFoundException("file is missing.", path);

            string[] lines = File.ReadAllLines(path);
            bool foundHeader = false;
            CodeInfo current = null;

            for (int index = 0; index < lines.Length; index++)
            {
                int lineNumber = index + 1;
                string line = lines[index].Replace("\t", "    ").Trim();

                if (line.StartsWith("#") || line.Length == 0)
                    continue;

                if (line.StartsWith("Codes:", StringComparison.OrdinalIgnoreCase))
                {
                    foundHeader = true;
                    current = null;
                    continue;
                }

                if (!foundHeader)
                    throw LineError(lineNumber, "expected 'Codes:' header.");

                // (.+) takes the rest of the line, so a code may contain inner spaces; e.g. '-
                // Code: ABCD-1234-START' gives 'ABCD-1234-START'.
                Match codeMatch = Regex.Match(line, @"^-+\s*Code\s*:\s*(.+)$", RegexOptions.IgnoreCase);
                if (codeMatch.Success)
                {
                    current = new CodeInfo { Code = codeMatch.Groups[1].Value.Trim() };
                    if (data.Codes.ContainsKey(current.Code))
                        throw LineError(lineNumber, $"duplicated code '{current.Code}'.");
                    if (current.Code.Length > MaxCodeLength)
                        throw LineError(lineNumber, $"code is longer than {MaxCodeLength} characters.");
                    data.Codes[current.Code] = current;
                    continue;
                }

                if (current == null)
                    throw LineError(lineNumber, "entry outside a code.");

                // Package must start the trimmed line, so a '- Package:' line with a dash is
                // rejected.
                Match packageMatch = Regex.Match(line, @"^Package\s*:\s*(.+)$", RegexOptions.IgnoreCase);
                if (!packageMatch.Success)
                    throw LineError(lineNumber, "invalid entry, expected 'Package: name'.");

                current.Package = packageMatch.Groups[1].Value.Trim();
            }

            if (!foundHeader)
                throw new FormatException("'Codes:' header is missing.");

            CodeInfo empty = data.Codes.Values.FirstOrDefault(x => string.IsNullOrWhiteSpace(x.Package));
            if (empty != null)
                throw new FormatException($"code '{empty.Code}' has no package.");

            return data;
        }

        /// <summary>
        /// Writes the codes sorted case-insensitively in the exact layout LoadCodesYml reads, so a
        /// save reloads to the same data. Comments and ordering from a hand-edited code.active.yml
        /// do not survive the next save.
        /// </summary>
        private static string DumpCodesYml(CodesData data)
        {
            var sb = new System.Text.StringBuilder();
            sb.AppendLine("# Redeem - code.active");
            sb.AppendLine("Codes:");
            foreach (var kv in data.Codes.OrderBy(k => k.Key, StringComparer.OrdinalIgnoreCase))
            {
                var c = kv.Value;
                sb.AppendLine($"  - Code: {c.Code}");
                sb.AppendLine($"    Package: {c.Package}");
            }
            return sb.ToString();
        }

        // Normaliza campos escritos em arquivos para evitar quebra de parser ou poluição
        // de logs: caracteres de controle são removidos e o texto é limitado a maxLength
        // (`MaxCodeLength` para Code/Package, 64 para o nome do jogador em auditoria).
        private static string SanitizeField(string value, int maxLength)
        {
            if (string.IsNullOrEmpty(value))
                return "";

            var sb = new System.Text.StringBuilder(value.Length);
            foreach (char c in value)
            {
                // Every char below 32 is dropped, tab, newline and carriage return among them; DEL
                // and non-ASCII characters pass.
                if (c < 32 || c == '\t' || c == '\n' || c == '\r')
                    continue;

                sb.Append(c);
                // The limit counts kept characters; e.g. 200 printable characters with a limit of
                // 128 keep the first 128.
                if (sb.Length >= maxLength)
                    break;
            }

            return sb.ToString();
        }

        #endregion

        #region ======================== RPCs (cliente → servidor) ======================

        /// <summary>
        /// Called by the console command. Sends the trimmed code to the server peer and returns
        /// silently outside a session or for a blank code; the outcome arrives later through
        /// OnRpcRedeemResult_Client.
        /// </summary>
        public static void ClientRequestRedeem(string code)
        {
            ZRoutedRpc r = ZRoutedRpc.instance;
            if (r == null || ZNet.instance == null)
                return;
            if (string.IsNullOrWhiteSpace(code))
                return;

            r.InvokeRoutedRPC(r.GetServerPeerID(), RPC_RedeemRequest, code.Trim());
        }

        /// <summary>
        /// Reads the payload in the order SendResultTo writes it: success flag, localization token,
        /// argument count and the arguments. A count outside 0 to 16 ends processing before the
        /// array is allocated.
        /// </summary>
        private static void OnRpcRedeemResult_Client(long sender, ZPackage package)
        {
            if (!IsFromServer(sender))
                return;

            bool success = package.ReadBool();
            string token = package.ReadString();
            int count = package.ReadInt();
            if (count < 0 || count > 16)
                return;
            string[] args = new string[count];
            for (int i = 0; i < count; i++)
                args[i] = package.ReadString();

            Localization loc = Localization.instance;
            if (loc == null)
                return;

            // O texto localizado pode não ter placeholders para os argumentos recebidos;
            // nesse caso a FormatException cai na mensagem sem formatação.
            string raw = loc.Localize(token);
            string message = raw;
            if (args.Length > 0)
            {
                // E.g. the rate-limited-wait token with argument '42' puts 42 into a {0} in the
                // localized text when that text contains one.
                try { message = string.Format(raw, (object[])args); }
                catch (FormatException) { message = raw; }
            }

            // Shown centred, green on success and red on failure through rich-text color tags.
            MessageHud.instance?.ShowMessage(MessageHud.MessageType.Center,
                $"<color={(success ? SuccessColor : FailureColor)}>{message}</color>", 0, null, false, true);
        }

        // Entrega: o cliente confirma com ACK só depois de colocar todos os itens. Sem ACK
        // o código continua em code.active.yml, marcado in-flight, e não é reenviado.
        private static void OnRpcGiveItems_Client(long sender, ZPackage package)
        {
            // Reads the layout HandleRedeemServer writes: code, item count, then prefab, amount,
            // quality and variant per item. Every entry is read and resolved against ObjectDB
            // before any item is given, so a bad entry throws before the inventory changes. The
            // early returns (no local player, inventory or ObjectDB, or a count of 0) also send no
            // acknowledgement.
            try
            {
                if (!IsFromServer(sender))
                    return;

                string deliveryCode = package.ReadString();

                Player lp = Player.m_localPlayer;
                if (lp == null)
                    return;
                Inventory inv = lp.GetInventory();
                if (inv == null)
                    return;

                ObjectDB odb = ObjectDB.instance;
                if (odb == null)
                    return;

                int count = package.ReadInt();
                if (count <= 0)
                    return;

                var resolved = new List<(ItemDrop Drop, GameObject Prefab, int Amount, int Quality, int Variant)>();
                for (int i = 0; i < count; i++)
                {
                    string prefab = package.ReadString();
                    int amount = package.ReadInt();
                    int quality = package.ReadInt();
                    int variant = package.ReadInt();
                    if (string.IsNullOrWhiteSpace(prefab) || amount <= 0 || quality <= 0 || variant < 0)
                        throw new FormatException("Invalid redeem reward payload.");

                    // Resolve ANTES de mexer no inventário.
                    GameObject prefabObj = odb.GetItemPrefab(prefab);

                    ItemDrop drop = prefabObj != null ? prefabObj.GetComponent<ItemDrop>() : null;
                    if (drop == null || drop.m_itemData?.m_shared == null)
                        throw new InvalidOperationException("Redeem reward prefab unavailable: " + prefab);
                    resolved.Add((drop, prefabObj, amount, quality, variant));
                }

                foreach (var stack in resolved)
                {
                    ItemDrop drop = stack.Drop;
                    int remaining = stack.Amount;
                    // Each reward is split into stacks no larger than the prefab's max stack size;
                    // e.g. Amount 250 with a max stack of 50 gives five stacks, and Amount 500
                    // with 999 gives one.
                    int maxStack = Mathf.Max(1, drop.m_itemData.m_shared.m_maxStackSize);
                    int maxQuality = Mathf.Max(1, drop.m_itemData.m_shared.m_maxQuality);
                    while (remaining > 0)
                    {
                        int amt = Mathf.Min(remaining, maxStack);
                        remaining -= amt;

                        ItemDrop.ItemData toGive = drop.m_itemData.Clone();
                        toGive.m_dropPrefab = stack.Prefab;
                        toGive.m_stack = amt;
                        // Quality is clamped to the prefab's max quality, so Quality 3 on an item
                        // whose max is 1 gives 1.
                        toGive.m_quality = Mathf.Clamp(stack.Quality, 1, maxQuality);
                        toGive.m_variant = Mathf.Max(0, stack.Variant);

                        // Se não couber, joga no chão.
                        Vector3 dropPosition = lp.transform.position + lp.transform.forward * 1.25f + Vector3.up * SpawnYOffset;

                        // A stack that cannot fit is dropped at the spawn point; if AddItem still
                        // fails, whatever remains in m_stack is dropped there too.
                        if (!inv.CanAddItem(toGive, toGive.m_stack))
                        {
                            ItemDrop.DropItem(toGive, amt, dropPosition, Quaternion.identity);
                            continue;
                        }

                        if (!inv.AddItem(toGive))
                        {
                            if (toGive.m_stack > 0)
                                ItemDrop.DropItem(toGive, toGive.m_stack, dropPosition, Quaternion.identity);
                        }
                    }
                }

                Localization loc = Localization.instance;
                if (loc != null)
                {
                    lp.Message(MessageHud.MessageType.TopLeft,
                        loc.Localize("$redeem_claim_items_received"), 0, null, false);
                }

                // Só conclui o ciclo depois de conferir e entregar todos os itens.
                ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.instance.GetServerPeerID(),
                    RPC_AckDelivery, deliveryCode);
            }
            catch (Exception ex)
            {
                // Sem ACK, o servidor não consome o código nem o reenvia (marca in-flight).
                Log.LogError(string.Format("Redeem delivery failed; no acknowledgement sent: {0}", ex));
            }
        }

        #endregion

        #region ======================== RPCs registrados + rota server ==============

        // RPCs com registro manual. Nunca registrar o mesmo nome duas vezes na mesma
        // sessão (o guard _rpcSession impede re-registro na ZRoutedRpc da mesma sessão).
        private const string RPC_RedeemRequest = "VD_RedeemRequest";
        /// <summary>
        /// These names must match on client and server. Clients act only on RedeemResult and
        /// GiveItems coming from the server peer id.
        /// </summary>
        private const string RPC_RedeemResult  = "VD_RedeemResult";
        private const string RPC_GiveItems     = "VD_GiveItems";
        private const string RPC_AckDelivery   = "VD_AckDelivery";

        // ZRoutedRpc é recriado a cada sessão: _rpcSession guarda a instância da
        // sessão corrente e RegisterRpcs() no-op enquanto for a mesma.
        private static ZRoutedRpc _rpcSession;

        /// <summary>
        /// Registers the two server handlers and the two client handlers on every ZRoutedRpc,
        /// client or server; each handler checks its side at run time through EnsureServerData,
        /// IsRedeemServer or IsFromServer.
        /// </summary>
        internal static void RegisterRpcs()
        {
            ZRoutedRpc r = ZRoutedRpc.instance;
            if (r == null || ReferenceEquals(r, _rpcSession))
                return;
            _rpcSession = r;

            r.Register<string>(RPC_RedeemRequest, OnRpcRedeemRequest_Server);
            r.Register<string>(RPC_AckDelivery, OnRpcAckDelivery_Server);
            // Client handlers take a ZPackage; the server handlers take a plain string.
            r.Register<ZPackage>(RPC_RedeemResult, OnRpcRedeemResult_Client);
            r.Register<ZPackage>(RPC_GiveItems, OnRpcGiveItems_Client);
        }

        // A ZNet abre a ZRoutedRpc da sessão no Awake: registra os RPCs logo depois.
        [HarmonyPatch(typeof(ZNet), "Awake")]
        private static class ZNetAwakePatch
        {
            /// <summary>
            /// RegisterRpcs compares against the last registered instance, so a repeated call for
            /// the same ZRoutedRpc does nothing.
            /// </summary>
            private static void Postfix() => RegisterRpcs();
        }

        // Comando de console `redeem <código>`; código vazio fica para a checagem de ClientRequestRedeem.
        [HarmonyPatch(typeof(Terminal), nameof(Terminal.InitTerminal))]
        private static class TerminalInitPatch
        {
            /// <summary>
            /// Registered each time the terminal initializes; Args[0] is the command word, so
            /// Args[1] is the code and further words are ignored, e.g. 'redeem ABC DEF' sends
            /// 'ABC'.
            /// </summary>
            private static void Postfix()
            {
                new Terminal.ConsoleCommand("redeem", "<code> - redeems a code",
                    args => ClientRequestRedeem(args.Args.Length > 1 ? args.Args[1] : ""));
            }
        }

        // O cliente só aceita resposta cujo sender seja o server peer id; o servidor aceita
        // request do próprio jogador do host (sender == ZRoutedRpc.m_id) ou de um peer
        // remoto conectado.
        private static bool IsFromServer(long sender) => ZRoutedRpc.instance != null && sender == ZRoutedRpc.instance.GetServerPeerID();
        /// <summary>
        /// The host's own player sends with the local routed id rather than a peer id, which
        /// IsSenderConnected and GetSenderName rely on.
        /// </summary>
        private static bool IsLocalSender(long sender) => ZRoutedRpc.instance != null && sender == ZRoutedRpc.instance.m_id;

        // ---------------- ANTI-FLOOD (estado em memória) ----------------
        private static readonly Dictionary<long, DateTime> _lastRequestByPeer = new Dictionary<long, DateTime>();
        /// <summary>
        /// Code to claim time in UTC, used only to choose between the already-claimed and not-found
        /// replies. Filled from the claimed log per session and on each acknowledgement, and pruned
        /// by RecentClaimedSweeper.
        /// </summary>
        private static readonly Dictionary<string, DateTime> _recentClaimed = new Dictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Request times per peer inside the sliding attempt window.
        /// </summary>
        private static readonly Dictionary<long, List<DateTime>> _attemptsByPeer = new Dictionary<long, List<DateTime>>();
        /// <summary>
        /// Block expiry per peer; a block is only ever lifted by time or by a successful
        /// redemption.
        /// </summary>
        private static readonly Dictionary<long, DateTime> _peerBlockedUntil = new Dictionary<long, DateTime>();
        /// <summary>
        /// Code to the peer that was sent its items and has not acknowledged yet; entries are
        /// removed only by a matching acknowledgement.
        /// </summary>
        private static readonly Dictionary<string, long> _inFlightCodes = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);

        // Recebe o pedido de resgate do cliente (lado servidor).
        private static void OnRpcRedeemRequest_Server(long senderId, string code)
        {
            // Acts only where EnsureServerData confirms a multiplayer server, which also loads the
            // data files for a new session.
            if (!EnsureServerData())
                return;

            if (string.IsNullOrWhiteSpace(code))
                return;

            HandleRedeemServer(senderId, code.Trim());
        }

        // Jogador do host ou peer remoto ainda conectado.
        private static bool IsSenderConnected(long senderId)
        {
            // The host's own player never appears as a remote peer, so it is accepted here by id.
            if (IsLocalSender(senderId))
                return true;

            return ZNet.instance?.GetPeer(senderId) != null;
        }

        private static void HandleRedeemServer(long senderId, string codeRaw)
        {
            // Checks run in order: block, sliding window, debounce, length, code lookup, package
            // lookup, connection, in-flight. Each failure sends one result token and returns; only
            // a request that passes all of them gets the item list.
            DateTime now = DateTime.UtcNow;

            // Anti-flood: janela de tentativas por peer e bloqueio automático após exceder
            // o limite. Estado mantido só em memória.
            if (_peerBlockedUntil.TryGetValue(senderId, out DateTime blockedUntil) && now < blockedUntil)
            {
                // Remaining block time in whole seconds, at least 1; the cast truncates, so 42.7 s
                // left sends '42'.
                SendResultTo(senderId, success: false, token: "$redeem_claim_rate_limited_wait", string.Format(CultureInfo.InvariantCulture, "{0}", (int)Math.Max(1d, (blockedUntil - now).TotalSeconds)));
                return;
            }

            if (!_attemptsByPeer.TryGetValue(senderId, out List<DateTime> attempts))
            {
                attempts = new List<DateTime>(8);
                _attemptsByPeer[senderId] = attempts;
            }

            DateTime cutoff = now.AddSeconds(-AttemptWindowSeconds);
            attempts.RemoveAll(t => t < cutoff);
            // E.g. with 5 attempts in the last 300 s, the sixth request starts a 900 s block.
            // Older attempts are dropped first, so 5 requests spread over more than five minutes
            // never block. The blocked request is not recorded.
            if (attempts.Count >= MaxAttemptsPerWindow)
            {
                _peerBlockedUntil[senderId] = now.AddSeconds(BlockSeconds);
                SendResultTo(senderId, success: false, token: "$redeem_claim_rate_limited_blocked");
                return;
            }

            // The attempt counts even when the debounce or a later check rejects it, so rapid
            // retries fill the window.
            attempts.Add(now);

            // Cooldown por peer entre pedidos consecutivos.
            if (_lastRequestByPeer.TryGetValue(senderId, out DateTime lastRequest)
                && (now - lastRequest).TotalSeconds < DebounceSeconds)
            {
                SendResultTo(senderId, success: false, token: "$redeem_claim_rate_limited_retry");
                return;
            }

            // The debounce timestamp moves only for requests that get past the check above.
            _lastRequestByPeer[senderId] = now;

            // ---- sanitização: code válido?
            string code = codeRaw.Trim();
            // A code longer than MaxCodeLength can never be active, because LoadCodesYml refuses
            // such codes.
            if (code.Length == 0 || code.Length > MaxCodeLength)
            {
                SendResultTo(senderId, success: false, token: "$redeem_claim_code_invalid");
                return;
            }

            // Recarrega code.active.yml antes de decidir — captura alterações feitas entre
            // dois polls.
            TryReloadCodes();

            // ---- code existe?
            if (!_codes.Codes.TryGetValue(code, out CodeInfo ci))
            {
                // Distingue code já redimido (em _recentClaimed) de code inexistente/errado.
                SendResultTo(senderId, success: false,
                    token: _recentClaimed.ContainsKey(code) ? "$redeem_claim_code_already_claimed" : "$redeem_claim_code_not_found");
                return;
            }

            // ---- pacote existe?
            if (!_packages.Packages.TryGetValue(ci.Package, out PackageDef pack))
            {
                SendResultTo(senderId, success: false, token: "$redeem_claim_package_missing");
                return;
            }

            // Checked after the lookups, so an unknown code still gets its own reply, and a sender
            // who has left never gets an in-flight mark.
            if (!IsSenderConnected(senderId))
            {
                SendResultTo(senderId, success: false, token: "$redeem_claim_player_disconnected");
                return;
            }

            // A marca in-flight fica até o ACK do dono: um cliente que omite o ACK pode já ter
            // os itens e pediria o mesmo code de novo.
            if (_inFlightCodes.ContainsKey(code))
            {
                SendResultTo(senderId, success: false, token: "$redeem_claim_code_processing");
                return;
            }

            // ---- marca in-flight este code para o peer SÓ depois dos pré-checks passarem
            _inFlightCodes[code] = senderId;

            // ---- monta o pacote de entrega (code é o token do ACK; cliente devolve)
            ZPackage outPkg = new ZPackage();
            // The code goes first so the client can echo it back in its acknowledgement.
            outPkg.Write(code);
            outPkg.Write(pack.Items.Count);
            foreach (ItemDef it in pack.Items)
            {
                outPkg.Write(it.Prefab ?? "");
                outPkg.Write(it.Amount);
                outPkg.Write(it.Quality);
                outPkg.Write(it.Variant);
            }

            // Sent only to the requesting peer; the code stays in code.active.yml until the
            // acknowledgement arrives.
            ZRoutedRpc.instance.InvokeRoutedRPC(senderId, RPC_GiveItems, outPkg);
        }

        /// <summary>
        /// The host's own player has no peer entry, so its name comes from the local Player; an
        /// unknown sender gives an empty string.
        /// </summary>
        private static string GetSenderName(long senderId)
        {
            if (IsLocalSender(senderId))
                return Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerName() : "";

            return ZNet.instance?.GetPeer(senderId)?.m_playerName ?? "";
        }

        // Consome o code só depois que o cliente confirma que recebeu os itens. Qualquer
        // ACK sem in-flight correspondente ao sender é rejeitado (não pode ser forjado
        // para consumir um code de outro peer).
        private static void OnRpcAckDelivery_Server(long senderId, string code)
        {
            // Uses IsRedeemServer rather than EnsureServerData, so an acknowledgement never
            // triggers a data load; it matters only for a code this session already marked
            // in-flight.
            if (!IsRedeemServer())
                return;

            if (string.IsNullOrWhiteSpace(code))
                return;

            code = code.Trim();

            // A missing entry and a different owner both fail; e.g. peer B sending peer A's code
            // gets the ack-invalid reply and A's mark stays.
            if (!_inFlightCodes.TryGetValue(code, out long inFlightOwner) || inFlightOwner != senderId)
            {
                // in-flight ausente: trata como inválido (impede ACK forjado).
                SendResultTo(senderId, success: false, token: "$redeem_claim_ack_invalid");
                return;
            }

            // The mark is removed before persisting, so every path below leaves the code without
            // in-flight state.
            _inFlightCodes.Remove(code);

            // Remove de _codes, grava code.active.yml e só então registra em
            // code.claimed.yml/_recentClaimed.
            if (!_codes.Codes.TryGetValue(code, out CodeInfo deliveredInfo))
            {
                // code desapareceu entre o envio e o ACK: nada para consumir.
                SendResultTo(senderId, success: false, token: "$redeem_claim_code_invalid");
            }
            else
            {
                string deliveredPackage = deliveredInfo.Package;
                _codes.Codes.Remove(code);

                try
                {
                    SaveCodesAtomic();
                }
                catch (Exception ex) when (IsFileError(ex))
                {
                    // Não remove em memória o que não pode persistir: restaura e encerra.
                    _codes.Codes[deliveredInfo.Code] = deliveredInfo;
                    Log.LogError("Code '" + code + "' was delivered but code.active.yml could not be saved: " + ex.Message);
                    SendResultTo(senderId, success: false, token: "$redeem_claim_persist_failed");
                    return;
                }

                try
                {
                    // The name is trimmed to 64 here and sanitized again inside
                    // AppendClaimedAtomic. The audit write comes only after code.active.yml is
                    // saved, so its failure cannot bring the code back.
                    AppendClaimedAtomic(code, deliveredPackage, SanitizeField(GetSenderName(senderId), 64));
                }
                catch (Exception ex) when (IsFileError(ex))
                {
                    // code.active.yml já atualizado em disco: o consumo é válido e persiste.
                    Log.LogWarning("Code '" + code + "' was redeemed but could not be written to code.claimed.yml: " + ex.Message);
                }

                // Marked claimed in memory even when the audit append failed, so requests for it
                // get the already-claimed reply until the sweeper expires it.
                _recentClaimed[code] = DateTime.UtcNow;
                // A successful redemption clears the peer's attempt history and any block, giving
                // it a fresh window.
                _attemptsByPeer.Remove(senderId);
                _peerBlockedUntil.Remove(senderId);
                // The package id is the single argument of the delivered message.
                SendResultTo(senderId, success: true, token: "$redeem_claim_delivered", deliveredPackage);
            }
        }

        /// <summary>
        /// Writes flag, token, argument count and arguments in the order OnRpcRedeemResult_Client
        /// reads them, with null token or arguments written as empty strings; the client drops a
        /// payload carrying more than 16 arguments.
        /// </summary>
        private static void SendResultTo(long peerId, bool success, string token, params string[] args)
        {
            ZPackage pkg = new ZPackage();
            pkg.Write(success);
            pkg.Write(token ?? "");
            pkg.Write(args.Length);
            foreach (string a in args)
                pkg.Write(a ?? "");

            ZRoutedRpc.instance.InvokeRoutedRPC(peerId, RPC_RedeemResult, pkg);
        }

        #endregion

        #region ========================= LOGGING ===========================

        /// <summary>
        /// Assigned in Awake by the first instance; null until then.
        /// </summary>
        internal static ManualLogSource Log = null;

        #endregion

        /// <summary>
        /// PatchAll on this instance applies every HarmonyPatch class in the assembly, here the
        /// ZNet.Awake and Terminal.InitTerminal postfixes.
        /// </summary>
        private readonly Harmony _harmony = new Harmony(ModGUID);
        /// <summary>
        /// Rich-text color values used by OnRpcRedeemResult_Client for the centre message.
        /// </summary>
        private const string SuccessColor = "#008000";
        private const string FailureColor = "#FF0000";
        /// <summary>
        /// The ZNet the data was last loaded for, compared by reference in EnsureServerData to
        /// detect a new session.
        /// </summary>
        private static ZNet _serverDataSession;
    }
}
