using ServiceStack;

namespace Ellavan.Core.ApiV1
{
    /// <summary>
    /// Pings MSA as an authorized client. Makes sure the TLS certificate is good...
    /// </summary>
    public class PingMSARequest : BaseMsaRequest, IReturn<PingMsaResponse>
    {
        public PingMSARequest() : base(MsaRegisteredOperation.SendToMSA)
        { }
        

    }
    public class PingMsaResponse : BaseMsaResponse
    {
        public PingMsaResponse() : base(MsaRegisteredOperation.SendToMSA)
        {
            // IsGood starts true, so a new response reports success unless it is set false.
            IsGood = true;
        }
        public bool IsGood {
            get => Get<bool>(nameof(IsGood));
            set => Set(nameof(IsGood), value); }
    }
}
