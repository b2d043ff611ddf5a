// Stand-in for the maker's AzureFileStorageLib: written from its caller in src/Service/WastedgeTicketService.cs (DoUploadPhotoToAzure).
// The cloud file store is not rebuilt: this plain stand-in reads the file and sends it through the given Api
// (action "actions/upload_file") to the stand-in server, and reports the server's answer.
using System;
using System.Globalization;
using System.IO;
using System.Net;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using WastedgeApi;

namespace AzureFileStorageLib
{
    public enum LinkToDestination { WeighBridge, Customer, Vehicle }

    public class UploadResult
    {
        public string Error { get; internal set; }
        public bool IsCriticalError { get; internal set; }    // the server refused the file: sending it again won't help
        public string LinkIdFromServer { get; internal set; }
    }

    public class FileUploader
    {
        private readonly Api _api;
        private readonly LinkToDestination _destination;
        private readonly string _linkId;
        private readonly string _filePath;

        public FileUploader(Api api, LinkToDestination destination, string linkId, string filePath)
        {
            _api = api;
            _destination = destination;
            _linkId = linkId;
            _filePath = filePath;
        }

        public DateTime CreateDateTime { get; set; } = DateTime.UtcNow;
        public string MimeType { get; set; } = "application/octet-stream";
        public string Description { get; set; }
        public UploadResult Result { get; private set; } = new UploadResult();

        public Task UploadAsync()
        {
            return Task.Run(() => Result = Upload());
        }

        private UploadResult Upload()
        {
            byte[] content;
            try
            {
                content = File.ReadAllBytes(_filePath);
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                return new UploadResult { Error = "Unable to read file: " + ex.Message };
            }

            var body = new JObject
            {
                ["linkID"] = _linkId,
                ["linkTo"] = _destination.ToString(),
                ["createDatetime"] = CreateDateTime.ToString("dd/MM/yyyy HH:mm:ss", CultureInfo.InvariantCulture),
                ["mimeType"] = MimeType,
                ["fileName"] = Path.GetFileName(_filePath),
                ["description"] = Description,
                ["content"] = Convert.ToBase64String(content),
            };
            try
            {
                var reply = (JObject)Api.Parse(_api.ExecuteRaw("actions/upload_file", string.Empty, "POST", body.ToString()));
                string error = (string)reply["error"];
                if (!string.IsNullOrEmpty(error))
                    return new UploadResult { Error = error, IsCriticalError = true };
                return new UploadResult { LinkIdFromServer = (string)reply["linkID"] };
            }
            catch (ApiException ex)
            {
                return new UploadResult { Error = ex.Message, IsCriticalError = true };
            }
            catch (WebException ex)
            {
                return new UploadResult { Error = ex.Message };
            }
            catch (Newtonsoft.Json.JsonException ex)
            {
                return new UploadResult { Error = "Unreadable reply from the server: " + ex.Message };
            }
        }
    }
}
