/*
 * Exposes the serial number, deployment type and tenant code from activation data assigned through
 * the write-only Data property. Data must be set first, because each getter reads _data without a
 * null check.
 */
using Galtarix.Licensing.Activation.LicenseTypes;

namespace Galtarix.Licensing.SharedData
{
    public class TenantLicenseAllocation
    {
        LicenseActivationData _data;

        internal LicenseActivationData Data
        {
            set
            {
                this._data = value;
            }
        }

        public string GetSerialNumber()
        {
            return _data.SerialNumber;
        }

        public string GetDeploymentType()
        {
            return _data.DeploymentType;
        }

        public string GetTenantCode()
        {
            return _data.TenantCode;
        }
    }
}
