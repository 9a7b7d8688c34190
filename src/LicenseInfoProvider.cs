/*
 * Turns a license key into license details for one installation. The key is activated through the
 * file license provider, and the parsed name is split into fingerprint, expiry and seat parts. A
 * key whose fingerprint does not match the installation gives null.
 */
using Oblatix.ManicTime.Shared.AppSettings;
using System;

internal class LicenseInfoProvider : ILicenseInfoSource {

    private readonly FileLicenseProvider licenseProvider;
    private readonly GlobalAppSettings appSettings;
    private readonly string settingsData = "i0p2s2mo233c354.nekkondeg1tt.corpvetir";

    public LicenseInfoProvider(FileLicenseProvider licenseProvider, GlobalAppSettings appSettings) {
        this.licenseProvider = licenseProvider;
        this.appSettings = appSettings;
    }

    public LicenseDetails GetLicenseInfo(string installationId, string licenseKey) {
        // The first LicenseDetails argument is true when the expiry falls before this configured
        // date.
        DateOnly cutoffDate = appSettings.GetSnapshot().Get<DateOnly>("rCeyaeetosludaaneosttncobesoLulfDieruoocyormanelrs");
        var license = licenseProvider.ActivateLicense(settingsData, licenseKey);
        if (license == null)
            return null;
        LicenseKeyParts parts = new LicenseKeyParts(license.Name);
        // The fingerprint is the name's first three characters; the installation value is
        // zero-padded on the left, so "7" compares as "007".
        if (parts.Fingerprint != LicenseFileHelper.wbq(installationId).PadLeft(3, '0'))
            return null;
        return new LicenseDetails(parts.ExpiryDate < cutoffDate, parts.ExpiryDate, parts.SeatCount, Oblatix.ManicTime.Server.Licensing.LicenseKeyHashGenerator.GenerateHash(licenseKey));
    }

    private class LicenseKeyParts {

        private readonly string fingerprint;
        private readonly DateOnly expiryDate;
        private readonly int? seatCount;

        public string Fingerprint {
            get {
                return fingerprint;
            }
        }

        public DateOnly ExpiryDate {
            get {
                return expiryDate;
            }
        }

        public int? SeatCount {
            get {
                return seatCount;
            }
        }

        public LicenseKeyParts(string name) {
            fingerprint = name.Substring(0, 3);
            // Characters 3 to 5 are base-32 digits of a day count added to a fixed base date. Only
            // a name of exactly 10 characters carries four seat digits; other lengths leave
            // SeatCount null.
            expiryDate = new DateOnly(2022, 1, 1).AddDays(DecodeDays(name.Substring(3, 3)));
            int? seats;
            if (name.Length != 10) {
                seats = null;
            } else
                seats = DecodeSeats(name.Substring(6, 4));
            seatCount = seats;
        }

        private static int DecodeDays(string text) {
            byte[] digits = CharTableDecoder.DecodeBytes(text);
            // For example, digits 0, 1, 5 give 0*1024 + 1*32 + 5 = 37 days.
            return digits[0] * 32 * 32 + digits[1] * 32 + digits[2];
        }

        private static int DecodeSeats(string text) {
            byte[] digits = CharTableDecoder.DecodeBytes(text);
            // The same scheme over four digits: 0, 0, 1, 2 gives 1*32 + 2 = 34 seats.
            return digits[0] * 32 * 32 * 32 + digits[1] * 32 * 32 + digits[2] * 32 + digits[3];
        }
    }
}
