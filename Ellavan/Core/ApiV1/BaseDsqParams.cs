using System;

namespace Ellavan.Core.ApiV1
{
    /// <summary>
    /// Tous ces paramètres ne sont pas utilisés dans ce signtoken request.
    /// </summary>
    public class BaseDSQParams
    {

        /// <summary>
        /// Required by S inside DDS library.  13 characters max.  6 characters new version
        /// </summary>
        public string MSA_ID { get; set; }

        /// <summary>
        /// This is the NUI of the medical center, the multi-site center, the private practice, etc.
        /// </summary>
        public string ClinicNUI { get; set; }

        public string ClinicName { get; set; }

        public string UserLastName { get; set; }

        public string UserFirstName { get; set; }

        /// <summary>
        /// This is the NUI (Identification Number) of the physician, resident or paramedic
        /// </summary>
        public string UserNUI { get; set; }

        /// <summary>
        /// License root and number are kept as separate fields. Nothing here joins or checks them.
        /// </summary>
        public string UserLicenseRoot { get; set; }

        public string UserLicenseNumber { get; set; }

        /// <summary>
        /// Thumbprint and PIN are also sent as top-level fields on
        /// SignTokenWithCertificateKeyRequest.
        /// </summary>
        public string CertificateThumbPrint { get; set; }

        public string CertificatePin { get; set; }

        /// <summary>
        /// PatientNUI property was required for "AddPatient" method, which our product is currently NOT using 
        /// As of now, we are using methods in which PatientNUI value is not passed as a parameter 
        /// </summary>
        public string PatientNUI { get; set; }

        public string PatientFirstNameDSQ { get; set; }

        public string PatientLastNameDSQ { get; set; }

        /// <summary>
        /// Nullable, so the date can stay unset when it isn't known.
        /// </summary>
        public DateTime? PatientDDN { get; set; }

        public string PatientGender { get; set; }

        public string PatientNAM { get; set; }

        public string SmartCardCertificateString { get; set; }

        /// <summary>
        /// A plain flag set by the caller. It is not computed from PatientNUI.
        /// </summary>
        public bool SignatureI_HasPatientNUI { get; set; }

        public string ClinicStreetAddress { get; set; }

        public string ClinicZipcode { get; set; }

        public string ClinicState { get; set; }

        public string ClinicPhoneNumber { get; set; }

        public string ClinicCity { get; set; }
    }
}
