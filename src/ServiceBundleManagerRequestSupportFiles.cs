/*
 * Writes a support-request ticket as JSON into the RequestSupport folder under the bundle's ToZip
 * tree, so it is packaged with the other bundle content. CreateServiceTicketFile makes sure that
 * folder exists and builds a RequestSupportData through GetRequestSupportData. It then serializes
 * the data with Newtonsoft.Json default settings and writes it as ServiceTicket.json.
 */
using Newtonsoft.Json;
using Brimerel.Agent.Service.Contracts;
using Brimerel.Agent.Service.Contracts.ConfiguredInstruments;
using Brimerel.Agent.Service.Contracts.ServiceBundle;
using Brimerel.Agent.Service.Model.Const;
using Brimerel.Agent.Service.Model.Ednet;
using Brimerel.Agent.Service.Model.General;
using Brimerel.Agent.Service.Model.SqliteModel;
using Brimerel.Agent.Service.Model.TenatInstrument;
using Brimerel.Agent.Service.Model.Util;
using Brimerel.ICSCommon.Model.Basic;

namespace Brimerel.Agent.ServiceBundle
{
    public class ServiceBundleManagerRequestSupportFiles : IServiceBundleManagerRequestSupportFiles
    {
        private readonly IDirectoryManager _directoryManager;
        private readonly IPathManager _pathManager;
        private readonly IFileManager _fileManager;
        private readonly IKnownConfiguredManager _knownConfiguredManager;

        public ServiceBundleManagerRequestSupportFiles(IDirectoryManager directoryManager, IPathManager pathManager, IFileManager fileManager, IKnownConfiguredManager knownConfiguredManager)
        {
            _directoryManager = directoryManager;
            _pathManager = pathManager;
            _fileManager = fileManager;
            _knownConfiguredManager = knownConfiguredManager;
        }

        public void CreateServiceTicketFile(RequestSupportParams requestSupportParams)
        {
            // A null request writes nothing and raises no error, so that bundle simply has no
            // ticket file.
            if (requestSupportParams != null)
            {
                var requestSupportPath = ServiceBundlePaths.RequestSupport;
                if (!_directoryManager.Exists(requestSupportPath))
                {
                    _directoryManager.CreateDirectory(requestSupportPath);
                }

                var requestSupportFileName = _pathManager.Combine(requestSupportPath, "ServiceTicket.json");
                var requestSupportData = GetRequestSupportData(requestSupportParams);
                // Default settings produce compact JSON keyed by the RequestSupportData property
                // names, and null members such as a missing DeviceId are written as null.
                var jsonResult = JsonConvert.SerializeObject(requestSupportData);
                _fileManager.WriteAllText(requestSupportFileName, jsonResult);
            }
        }

        private RequestSupportData GetRequestSupportData(RequestSupportParams requestSupportParams)
        {
            _knownConfiguredManager.GetWellKnownConfiguredMassSpec();
            // Every field is copied one to one from the parameters except DeviceId. DeviceId comes
            // from the static settings token and is null when that token is null.
            return new RequestSupportData
            {
                ContactEmail = requestSupportParams.ContactEmail,
                ContactName = requestSupportParams.ContactName,
                FirstName = requestSupportParams.FirstName,
                LastName = requestSupportParams.LastName,
                ContactPhone = requestSupportParams.ContactPhone,
                Description = requestSupportParams.Description,
                SymptomCategory = requestSupportParams.SymptomCategory,
                IncidentDate = requestSupportParams.IncidentDate,
                InstrumentSerialNumber = requestSupportParams.InstrumentSerialNumber,
                ProductModel = requestSupportParams.ProductModel,
                DeviceId = ICAgentSettingsInstance.Token?.DeviceId
            };
        }
    }
}
