using System;
using System.Collections.Generic;
using Ews.Server.Contract;
using Mongoose.Common;
using Mongoose.Common.Data.Licensing;
using Mongoose.Ews.Server.Data;

namespace BRARETIA.SNMPToEWS.EwsServe
{
    public class MyEwsServiceHost : EwsServiceHost
    {
        public MyEwsServiceHost(EwsServer serverConfiguration) : base(typeof(MyDataExchange), serverConfiguration)
        {}

        /// <summary>
        /// Create a new EWS endpoint for this server to listen on
        /// </summary>
        protected override void ProvisionEndpoint()
        {
            // The extended contract carries the standard IDataExchange operations and DoSomething.
            AddServiceEndpoint(typeof(INewDataExchange), CreateBinding(IsHttps), ServerAddress);
        }

        /// <summary>
        /// Always throws, so this host cannot validate extension licences.
        /// </summary>
        public override IEnumerable<Prompt> ValidateCustomLicenseFeatures(ExtensionLicense license)
        {
            throw new NotImplementedException("Implementing class does not support licensing");
        }

        /// <summary>
        /// Get-only auto-property that is never assigned, so it is always false.
        /// </summary>
        public override bool IsLicensed
        {
            get;
        }
    }
}
