/*
 * Decides whether the app can run here by requiring Windows, a native x64 or Arm64 process on a
 * matching OS architecture, and a minimum Windows 10 build that depends on that architecture.
 * Check reads the version through RtlGetVersion, falling back to Environment.OSVersion, and
 * returns a result record. Every failure goes through BuildBlockedResult, which picks a message by
 * the failure reason and the current UI language. WriteDiagnostic appends a result's fields to a
 * per-user log file. The class holds no state and rereads the OS on every call, so calls can come
 * in any order.
 */
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace JallaRen.Windows.Services;

public static class WindowsCompatibilityService
{
    /// <summary>
    /// Compared against the build number only when the major version is exactly 10; a higher major
    /// version passes without it.
    /// </summary>
    public const int MinimumWindowsX64Build = 14393;     // Windows 10 1607
    public const int MinimumWindowsArm64Build = 17763;   // Windows 10 1809

    /// <summary>
    /// The tests run in a fixed order (platform, then architecture, then version), and the first
    /// one that fails sets the reason. On a non-Windows system the version fields come back as
    /// zeros.
    /// </summary>
    public static WindowsCompatibilityResult Check()
    {
        if (!OperatingSystem.IsWindows()) {
            return BuildBlockedResult("platform", 0, 0, 0);
        }

        var version = ReadWindowsVersion();
        var osArchitecture = RuntimeInformation.OSArchitecture;
        var processArchitecture = RuntimeInformation.ProcessArchitecture;

        // The OS and the process must report the same architecture. If OSArchitecture reports
        // Arm64 while the process runs as X64, or the process is X86, both flags are false and the
        // result is blocked as "architecture".
        var isNativeX64 = osArchitecture == Architecture.X64 && processArchitecture == Architecture.X64;
        var isNativeArm64 = osArchitecture == Architecture.Arm64 && processArchitecture == Architecture.Arm64;

        if (!isNativeX64 && !isNativeArm64) {
            return BuildBlockedResult("architecture", version.Major, version.Minor, version.Build);
        }

        // Check has already returned if neither flag is set, so exactly one of the two minimums
        // applies here.
        var minimumBuild = isNativeArm64 ? MinimumWindowsArm64Build : MinimumWindowsX64Build;
        // Majors above 10 pass, majors below 10 fail, and major 10 needs the build floor. Example:
        // 10.0.17134 passes on x64 (at least 14393) but fails on Arm64 (below 17763).
        var isSupportedVersion = version.Major >= 10 &&
                                 (version.Major > 10 || version.Build >= minimumBuild);

        if (!isSupportedVersion) {
            return BuildBlockedResult("version", version.Major, version.Minor, version.Build);
        }

        // A supported result carries an empty message. Its Architecture field has the same
        // OS/process text that blocked results use.
        return new WindowsCompatibilityResult(
            IsSupported: true,
            Message: string.Empty,
            Architecture: ArchitectureDescription(),
            MajorVersion: version.Major,
            MinorVersion: version.Minor,
            BuildNumber: version.Build);
    }

    /// <summary>
    /// Rereads the version on each access, with the same RtlGetVersion-then-OSVersion order as
    /// Check.
    /// </summary>
    public static int CurrentWindowsBuild => ReadWindowsVersion().Build;

    /// <summary>
    /// Reflects only the process architecture. Any value other than Arm64, including X86, yields
    /// "x64".
    /// </summary>
    public static string CurrentArchitecture =>
        RuntimeInformation.ProcessArchitecture == Architecture.Arm64 ? "arm64" : "x64";

    /// <summary>
    /// Appends one line per call to LocalApplicationData\JallaRen\logs\compatibility.log. The
    /// user-facing message is not logged. Any I/O failure is swallowed.
    /// </summary>
    public static void WriteDiagnostic(WindowsCompatibilityResult result)
    {
        // The try covers the folder lookup, directory creation and the append, so any failure
        // among them is dropped.
        try {
            var folder = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "JallaRen",
                "logs");
            // CreateDirectory does nothing when the folder already exists, so it is safe to call
            // on every write.
            Directory.CreateDirectory(folder);
            // Produces one line such as "<round-trip timestamp> | supported=False |
            // architecture=OS=Arm64; Process=X64 | windows=10.0.17134". The "O" format keeps the
            // local offset in the timestamp.
            var line = $"{DateTimeOffset.Now:O} | supported={result.IsSupported} | architecture={result.Architecture} | windows={result.MajorVersion}.{result.MinorVersion}.{result.BuildNumber}{Environment.NewLine}";
            // The encoder is set to emit no UTF-8 byte-order mark, so creating the file adds no
            // preamble before the first line.
            File.AppendAllText(Path.Combine(folder, "compatibility.log"), line, new UTF8Encoding(encoderShouldEmitUTF8Identifier: false));
        } catch {
            // Diagnostics must never affect VPN operation.
        }
    }

    /// <summary>
    /// Any reason other than "architecture" or "version", including "platform", gets the platform
    /// message. The version numbers are passed through unchanged, and Check passes zeros for the
    /// platform case.
    /// </summary>
    private static WindowsCompatibilityResult BuildBlockedResult(string reason, int major, int minor, int build)
    {
        // Only the two-letter language code is matched, so regional variants such as pt-BR and
        // pt-PT share the "pt" text. Languages without a case fall back to English.
        var language = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName.ToLowerInvariant();
        var message = reason switch {
            "architecture" => TranslateArchitectureMessage(language),
            "version" => TranslateVersionMessage(language),
            _ => TranslatePlatformMessage(language)
        };

        return new WindowsCompatibilityResult(
            IsSupported: false,
            Message: message,
            Architecture: ArchitectureDescription(),
            MajorVersion: major,
            MinorVersion: minor,
            BuildNumber: build);
    }

    /// <summary>
    /// Formats the enum names, for example "OS=X64; Process=X64". It is used for both supported and
    /// blocked results.
    /// </summary>
    private static string ArchitectureDescription() =>
        $"OS={RuntimeInformation.OSArchitecture}; Process={RuntimeInformation.ProcessArchitecture}";

    private static string TranslateArchitectureMessage(string language) =>
        language switch {
            "ru" => "Установлена версия JallaRen не для архитектуры этого компьютера. Для Intel и AMD используйте установщик x64, для Windows на Snapdragon используйте установщик ARM64. 32-битная Windows не поддерживается.",
            "uk" => "Встановлено версію JallaRen не для архітектури цього комп’ютера. Для Intel та AMD використовуйте інсталятор x64, для Windows на Snapdragon використовуйте інсталятор ARM64. 32-бітна Windows не підтримується.",
            "de" => "Die installierte JallaRen-Version passt nicht zur Architektur dieses Computers. Verwenden Sie x64 für Intel oder AMD und ARM64 für Windows auf Snapdragon. 32-Bit-Windows wird nicht unterstützt.",
            "es" => "La versión instalada de JallaRen no coincide con la arquitectura del equipo. Usa x64 para Intel o AMD y ARM64 para Windows con Snapdragon. Windows de 32 bits no es compatible.",
            "fr" => "La version installée de JallaRen ne correspond pas à l’architecture de cet ordinateur. Utilisez x64 pour Intel ou AMD et ARM64 pour Windows sur Snapdragon. Windows 32 bits n’est pas pris en charge.",
            "it" => "La versione installata di JallaRen non corrisponde all’architettura del computer. Usa x64 per Intel o AMD e ARM64 per Windows su Snapdragon. Windows a 32 bit non è supportato.",
            "pt" => "A versão instalada do JallaRen não corresponde à arquitetura do computador. Use x64 para Intel ou AMD e ARM64 para Windows em Snapdragon. O Windows de 32 bits não é suportado.",
            "tr" => "Yüklü JallaRen sürümü bu bilgisayarın mimarisiyle eşleşmiyor. Intel veya AMD için x64, Snapdragon tabanlı Windows için ARM64 yükleyicisini kullanın. 32 bit Windows desteklenmez.",
            _ => "The installed JallaRen build does not match this computer architecture. Use x64 for Intel or AMD and ARM64 for Windows on Snapdragon. 32-bit Windows is not supported."
        };

    private static string TranslateVersionMessage(string language)
    {
        // Picks the message by process architecture. When this is reached from Check, the process
        // and OS architectures already match, because mismatches are blocked earlier.
        var isArm = RuntimeInformation.ProcessArchitecture == Architecture.Arm64;
        return language switch {
            "ru" => isArm
                ? "JallaRen ARM64 поддерживает Windows 10 build 17763 и новее, а также Windows 11 ARM64. Обновите Windows и повторите установку."
                : "JallaRen x64 поддерживает Windows 10 версии 1607 и новее, а также Windows 11 x64. Обновите Windows и повторите установку.",
            "uk" => isArm
                ? "JallaRen ARM64 підтримує Windows 10 build 17763 і новіші, а також Windows 11 ARM64. Оновіть Windows і повторіть встановлення."
                : "JallaRen x64 підтримує Windows 10 версії 1607 і новіші, а також Windows 11 x64. Оновіть Windows і повторіть встановлення.",
            "de" => isArm
                ? "JallaRen ARM64 unterstützt Windows 10 Build 17763 oder neuer sowie Windows 11 ARM64. Aktualisieren Sie Windows und versuchen Sie es erneut."
                : "JallaRen x64 unterstützt Windows 10 Version 1607 oder neuer sowie Windows 11 x64. Aktualisieren Sie Windows und versuchen Sie es erneut.",
            "es" => isArm
                ? "JallaRen ARM64 es compatible con Windows 10 build 17763 o posterior y Windows 11 ARM64. Actualiza Windows y vuelve a intentarlo."
                : "JallaRen x64 es compatible con Windows 10 versión 1607 o posterior y Windows 11 x64. Actualiza Windows y vuelve a intentarlo.",
            "fr" => isArm
                ? "JallaRen ARM64 prend en charge Windows 10 build 17763 ou ultérieur et Windows 11 ARM64. Mettez Windows à jour puis réessayez."
                : "JallaRen x64 prend en charge Windows 10 version 1607 ou ultérieure et Windows 11 x64. Mettez Windows à jour puis réessayez.",
            "it" => isArm
                ? "JallaRen ARM64 supporta Windows 10 build 17763 o successiva e Windows 11 ARM64. Aggiorna Windows e riprova."
                : "JallaRen x64 supporta Windows 10 versione 1607 o successiva e Windows 11 x64. Aggiorna Windows e riprova.",
            "pt" => isArm
                ? "O JallaRen ARM64 suporta o Windows 10 build 17763 ou posterior e o Windows 11 ARM64. Atualize o Windows e tente novamente."
                : "O JallaRen x64 suporta o Windows 10 versão 1607 ou posterior e o Windows 11 x64. Atualize o Windows e tente novamente.",
            "tr" => isArm
                ? "JallaRen ARM64, Windows 10 build 17763 ve sonrasını ve Windows 11 ARM64’ü destekler. Windows’u güncelleyip yeniden deneyin."
                : "JallaRen x64, Windows 10 sürüm 1607 ve sonrasını ve Windows 11 x64’ü destekler. Windows’u güncelleyip yeniden deneyin.",
            _ => isArm
                ? "JallaRen ARM64 supports Windows 10 build 17763 or newer and Windows 11 ARM64. Update Windows and try again."
                : "JallaRen x64 supports Windows 10 version 1607 or newer and Windows 11 x64. Update Windows and try again."
        };
    }

    private static string TranslatePlatformMessage(string language) =>
        language switch {
            "ru" => "JallaRen для компьютера можно запустить только в Windows.",
            "uk" => "JallaRen для комп’ютера можна запустити лише у Windows.",
            "de" => "JallaRen für Computer kann nur unter Windows ausgeführt werden.",
            "es" => "JallaRen para ordenador solo puede ejecutarse en Windows.",
            "fr" => "JallaRen pour ordinateur fonctionne uniquement sous Windows.",
            "it" => "JallaRen per computer può essere eseguito solo su Windows.",
            "pt" => "O JallaRen para computador só pode ser executado no Windows.",
            "tr" => "Bilgisayar için JallaRen yalnızca Windows’ta çalıştırılabilir.",
            _ => "JallaRen for computers can only run on Windows."
        };

    private sealed record WindowsVersion(int Major, int Minor, int Build);

    /// <summary>
    /// A nonzero status, or an exception from the native call, falls through to
    /// Environment.OSVersion.
    /// </summary>
    private static WindowsVersion ReadWindowsVersion()
    {
        try {
            // Size must hold the marshaled structure size before the call, because the native
            // function reads it to recognize the structure it was given.
            var rtl = new RtlOsVersionInfo {
                Size = (uint)Marshal.SizeOf<RtlOsVersionInfo>()
            };
            // Zero is the NTSTATUS success code. Any other value discards the filled structure.
            if (RtlGetVersion(ref rtl) == 0) {
                return new WindowsVersion((int)rtl.Major, (int)rtl.Minor, (int)rtl.Build);
            }
        } catch {
            // Fall back below.
        }

        var version = Environment.OSVersion.Version;
        return new WindowsVersion(version.Major, version.Minor, version.Build);
    }

    [DllImport("ntdll.dll", CharSet = CharSet.Unicode)]
    private static extern int RtlGetVersion(ref RtlOsVersionInfo versionInfo);

    /// <summary>
    /// Mirrors OSVERSIONINFOW: five 32-bit fields followed by a 128-character UTF-16 buffer. With
    /// Sequential layout and Unicode, the marshaled size is 20 + 256 = 276 bytes.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct RtlOsVersionInfo
    {
        public uint Size;
        public uint Major;
        public uint Minor;
        public uint Build;
        public uint PlatformId;
        /// <summary>
        /// ByValTStr marshals the buffer inline as a fixed array of 128 wide characters, not as a
        /// pointer.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
        public string ServicePack;
    }
}
