/*
 * Holds the product-wide constants: display name, company, version text, contact details and the
 * registry subkey. It also defines the small enums that name boost profiles, automation frequency
 * and modes, and the kinds of completion notice.
 */
using System;
using System.Drawing.Drawing2D;
using System.Management;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Windows.Forms;
using Microsoft.Win32;

namespace RaldaLia.PCBoosterPro {
  internal static class AppInfo {
    public const string ProductName = "raldaLia PC Booster Pro";
    public const string CompanyName = "raldaLia Clouds";
    public const string Version = "1.0.28";
    public const string Website = "https://www.pcbooster.example";
    public const string SupportEmail = "support@pcbooster.example";
    public const string WhatsAppDisplay = "+1 555 010 0199";
    public const string WhatsAppUri = "https://wa.me/15550100199";
    /// <summary>
    /// Subkey path with no hive prefix, so it is relative to whichever registry hive a caller
    /// opens.
    /// </summary>
    public const string RegistryRoot = @"Software\raldaLia Clouds\PC Booster Pro";
  }

  internal enum BoostProfile { Medium, High, Ultra }
  internal enum AutomationFrequency { Daily, Weekly }
  internal enum CompletionKind { Success, Information, Warning, Recycle, Driver, Notice }
  internal enum AutomationMode { Normal, Deep, Storage }
}
