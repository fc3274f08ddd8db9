using System;

namespace Final
{
    internal enum LicenseStatus
    {
        Licensed,
        Trial,
        Free,
        Error,
        Invalid,
        TrialExpired,
        LicenseExpired
    }

    internal enum EvaluationDialogResult
    {
        Continue,
        InstallLicense,
        Exit
    }

    /// <summary>
    /// One licence request and the answer to it; the client locks on it while the answer is written.
    /// </summary>
    internal class LicenseInfo
    {
        public string vendorCode;
        public string moduleName;
        public string machineID;
        public string studyType = "";
        public string studyName;
        public string emailAddress;
        public string webAddress;
        public string message;
        public string saleComments;
        public string internalError;
        public string licenseKey;
        public double version;
        public bool cached;
        public bool handled;
        public LicenseStatus licenseStatus = LicenseStatus.Invalid;
        public DateTime expiryDate;

        public event EventHandler ChartReload;

        public override string ToString()
        {
            return string.Format("{0}/{1} machine={2} {3} '{4}' status={5} expiry={6:yyyy-MM-dd} cached={7} message={8} error={9}",
                vendorCode, moduleName, machineID, studyType, studyName, licenseStatus, expiryDate, cached, message, internalError);
        }
    }
}
