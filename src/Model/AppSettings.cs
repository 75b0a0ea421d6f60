using System.Diagnostics;
using System.Reflection;
using System.IO;
using MiteZo.Helpers;

namespace MiteZo.Model;

public class AppSettings
{
    //Static Folder and File Locations
    public string MiteZoLogsPath { get; init; }
    public string MiteZoSettingsPath { get; init; }
    public string MiteZoTempPath { get; init; }

    //Version Number, copyright and company//
    public string AppVersion { get; init; }
    public string AppShortVersion { get; init; }
    public string ProductName { get; init; }
    public string ProductInstallerName { get; init; }
    public string Copyright { get; init; }
    public string Company { get; init; }
    public string Author { get; init; }

    //Folder Paths for Appdata and temp folders//
    public string LocalDataPath { get; init; }
    public string LocalUserTempPath { get; init; }
    public string RoamingConfigPath { get; init; }

    //Misc URLS//
    public string BaseUrl { get; init; }
    public string UpdateManifestUrl { get; init; }
    public string LicensePurchaseUrl { get; init; }
    public string LicenseValidationUrl { get; init; }
    public string LicenseActivationUrl { get; init; }
    public string LicenseReleaseUrl { get; init; }
    public string LicenseCheckinUrl { get; init; }

    //Misc Limits and defaults//
    public int PlaylistLimit { get; init; }
    public int PreviewSlideLimit { get; init; }
    public double MaxVolumeSliderValue { get; init; }
    public string HelpUrl { get; init; }
    /// <summary>
    /// Runs the parameterless constructor first and then overwrites both limits with the one value,
    /// so new AppSettings(10) ends with PlaylistLimit and PreviewSlideLimit both 10 instead of 5
    /// and 50.
    /// </summary>
    public AppSettings (int playlistLimit) : this()
    {
        PlaylistLimit = playlistLimit;
        PreviewSlideLimit = playlistLimit;
    }
    /// <summary>
    /// Chains like the single-argument overload but sets the two limits separately; no range check
    /// is made, so zero or negative values are kept as given.
    /// </summary>
    public AppSettings(int playlistLimit, int previewSlideLimit) : this()
    {
        PlaylistLimit = playlistLimit;
        PreviewSlideLimit = previewSlideLimit;
    }
    public AppSettings()
    {
        Assembly appAssembly = Assembly.GetExecutingAssembly();
        FileVersionInfo fileVersionInfo = FileVersionInfo.GetVersionInfo(Environment.ProcessPath ?? "");

        // Version number
        AssemblyInformationalVersionAttribute? verAttr = appAssembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>();

        // Both the attribute and its text must be present; otherwise the version falls back to
        // 1.0.0.
        if (verAttr is not null && verAttr.InformationalVersion is not null)
        {
            AppVersion = verAttr.InformationalVersion;
        }
        else
        {
            AppVersion = "1.0.0";
        }
        AppShortVersion = VersionText.Short(AppVersion);

        // Copyright
        AssemblyCopyrightAttribute? copyAttr = appAssembly.GetCustomAttribute<AssemblyCopyrightAttribute>();

        if (copyAttr is not null && copyAttr.Copyright is not null)
        {
            Copyright = copyAttr.Copyright;
        }
        else
        {
            // The fallback year comes from the local clock when the object is built.
            Copyright = $"Copyright © {DateTime.Now:yyyy}";
        }

        // Company
        AssemblyCompanyAttribute? companyAttr = appAssembly.GetCustomAttribute<AssemblyCompanyAttribute>();

        if (companyAttr is not null && companyAttr.Company is not null)
        {
            Company = companyAttr.Company;
        }
        else
        {
            Company = "Example Vendor";
        }

        // Product
        AssemblyProductAttribute? productAttr = appAssembly.GetCustomAttribute<AssemblyProductAttribute>();

        // ProductName feeds the installer name and every per-user folder path below, so it must be
        // resolved before any of them.
        if (productAttr is not null && productAttr.Product is not null)
        {
            ProductName = productAttr.Product;
        }
        else
        {
            ProductName = "MiteZo";
        }

        // With no product attribute this is "MiteZoInstaller.exe".
        ProductInstallerName = ProductName + "Installer.exe";
        Author = "";
        MaxVolumeSliderValue = 125.0;  // Maximum volume slider value

        // Initialise folder and file locations for static objects

        string localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        // Must come after ProductName is resolved. The Logs and Tmp folders below sit under this
        // path, e.g. LocalAppData\MiteZo\Logs.
        LocalDataPath = Path.Combine(localAppData, ProductName);
        // This is the user's system temp folder, separate from MiteZoTempPath, which sits under
        // LocalDataPath.
        LocalUserTempPath = Path.GetTempPath();
        MiteZoLogsPath = Path.Combine(LocalDataPath, "Logs");
 
        MiteZoTempPath = Path.Combine(LocalDataPath, "Tmp");

        string roamingBase = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        RoamingConfigPath = Path.Combine(roamingBase, ProductName);
        MiteZoSettingsPath = Path.Combine(RoamingConfigPath, "user.config");

        //Fixed URLS//
        LicenseValidationUrl  = "https://vendor.example/api/license/validate";
        LicenseActivationUrl = "https://vendor.example/api/license/activate";
        LicenseReleaseUrl = "https://vendor.example/api/license/release";
        LicenseCheckinUrl = "https://vendor.example/api/license/checkin";

        //Default limits//
        PlaylistLimit = 5;
        PreviewSlideLimit = 50;

        //Application Update & Purchase Url's//
        BaseUrl = "https://vendor.example/api/";
        UpdateManifestUrl = "https://vendor.example/download/currentrelease/version.manifest";
        LicensePurchaseUrl = "https://vendor.example/products/mitezo/";
        
        //Application Help//
        HelpUrl ="https://vendor.example/docs/mitezo/index.html";
    }
}
