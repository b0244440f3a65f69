/*
 * Uploads a local file to the storage provider named in the settings: Google Drive, OneDrive,
 * Dropbox, or a custom service. UploadAsync first checks the settings and that the file exists,
 * then dispatches on the provider name, which is trimmed and compared ignoring case. The first
 * three providers use a bearer client built from the stored access token; the custom service sends
 * an API key header instead. Every response passes through EnsureSuccessAsync, which returns the
 * body or throws with the status code.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using System.Web;
using System.Web.Script.Serialization;

namespace VallaBex.Addin
{
    internal sealed class CloudStorageService
    {
        private readonly BrisaRaApiSettings _settings;
        private readonly JavaScriptSerializer _json = new JavaScriptSerializer();
        public CloudStorageService(BrisaRaApiSettings settings) { _settings = settings; }
        // Hizmet adresleri (testlerde bu makinedeki bir sunucuya yöneltilir).
        internal string GoogleDriveUrl { get; set; } = "https://www.googleapis.com";
        internal string DropboxContentUrl { get; set; } = "https://content.dropboxapi.com";
        /// <summary>
        /// Throws InvalidOperationException when storage is not configured or the provider name is
        /// unknown, and FileNotFoundException when the file is missing.
        /// </summary>
        public async Task UploadAsync(string filePath)
        {
            if (!_settings.IsCloudStorageConfigured) throw new InvalidOperationException("Önce Ayarlar sekmesinden bir bulut depolama hizmeti yapılandırın.");
            if (!File.Exists(filePath)) throw new FileNotFoundException("Yüklenecek dosya bulunamadı.", filePath);
            var provider = (_settings.StorageProvider ?? string.Empty).Trim();
            if (provider.Equals("GoogleDrive", StringComparison.OrdinalIgnoreCase)) await UploadGoogleDriveAsync(filePath);
            else if (provider.Equals("OneDrive", StringComparison.OrdinalIgnoreCase)) await UploadOneDriveAsync(filePath);
            else if (provider.Equals("Dropbox", StringComparison.OrdinalIgnoreCase)) await UploadDropboxAsync(filePath);
            else if (provider.Equals("BrisaRaStorage", StringComparison.OrdinalIgnoreCase)) await UploadCustomAsync(filePath);
            else throw new InvalidOperationException("Geçerli bir depolama sağlayıcısı seçin.");
        }

        private HttpClient CreateBearerClient()
        {
            // Each upload builds its own client with a 10-minute timeout and disposes it
            // afterwards.
            return new HttpClient { Timeout = TimeSpan.FromMinutes(10), DefaultRequestHeaders = { Authorization = new AuthenticationHeaderValue("Bearer", _settings.StorageAccessToken) } };
        }
        /// <summary>
        /// Sends a multipart/related request whose first part is the JSON metadata (name and
        /// optional parent folder id) and whose second part is the file bytes.
        /// </summary>
        private async Task UploadGoogleDriveAsync(string path)
        {
            using (var client = CreateBearerClient())
            using (var form = new MultipartContent("related"))
            {
                // Drive "parents" alanında klasör adı değil klasör kimliği bekler.
                string folderId = string.IsNullOrWhiteSpace(_settings.StorageFolder) ? null : await GoogleDriveFolderIdAsync(client, _settings.StorageFolder.Trim());
                var metadata = new { name = Path.GetFileName(path), parents = folderId == null ? null : new[] { folderId } };
                form.Add(new StringContent(_json.Serialize(metadata), Encoding.UTF8, "application/json"));
                form.Add(new StreamContent(File.OpenRead(path)) { Headers = { ContentType = new MediaTypeHeaderValue("application/octet-stream") } });
                await EnsureSuccessAsync(await client.PostAsync(GoogleDriveUrl + "/upload/drive/v3/files?uploadType=multipart", form));
            }
        }
        /// <summary>
        /// Looks up a non-trashed folder with this exact name and returns the first id found. If
        /// there is none, it creates the folder and returns the new id. Backslashes are escaped
        /// before single quotes so that the escapes added for quotes are not doubled.
        /// </summary>
        private async Task<string> GoogleDriveFolderIdAsync(HttpClient client, string folderName)
        {
            const string folderType = "application/vnd.google-apps.folder";
            string query = "mimeType='" + folderType + "' and name='" + folderName.Replace("\\", "\\\\").Replace("'", "\\'") + "' and trashed=false";
            var list = _json.Deserialize<Dictionary<string, object>>(await EnsureSuccessAsync(await client.GetAsync(GoogleDriveUrl + "/drive/v3/files?fields=files(id)&q=" + Uri.EscapeDataString(query))));
            // A missing or non-list "files" value is treated as no match, and the folder is then
            // created.
            var existing = (list != null && list.TryGetValue("files", out object files) ? files as IEnumerable : null)?.OfType<Dictionary<string, object>>().FirstOrDefault();
            if (existing != null) return Convert.ToString(existing["id"]);
            var created = _json.Deserialize<Dictionary<string, object>>(await EnsureSuccessAsync(await client.PostAsync(GoogleDriveUrl + "/drive/v3/files?fields=id",
                new StringContent(_json.Serialize(new { name = folderName, mimeType = folderType }), Encoding.UTF8, "application/json"))));
            return Convert.ToString(created["id"]);
        }
        private async Task UploadOneDriveAsync(string path)
        {
            string remotePath = JoinRemotePath(_settings.StorageFolder, Path.GetFileName(path));
            // Escapes each path segment separately and drops empty ones. A blank folder gives
            // "/name.cdr", which reduces to just the escaped file name.
            string encoded = string.Join("/", remotePath.Split('/').Where(x => x.Length > 0).Select(Uri.EscapeDataString));
            using (var client = CreateBearerClient())
            using (var content = new StreamContent(File.OpenRead(path))) { content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream"); await EnsureSuccessAsync(await client.PutAsync("https://graph.microsoft.com/v1.0/me/drive/root:/" + encoded + ":/content", content)); }
        }
        private async Task UploadDropboxAsync(string path)
        {
            // Makes sure the path has exactly one leading slash; for example, folder " /Orders/ "
            // and file a.cdr give "/Orders/a.cdr".
            string remotePath = "/" + JoinRemotePath(_settings.StorageFolder, Path.GetFileName(path)).TrimStart('/');
            using (var client = CreateBearerClient())
            using (var content = new StreamContent(File.OpenRead(path)))
            {
                // HTTP başlığı ASCII olmalı: Dropbox ASCII dışı karakterleri \uXXXX kaçışıyla ister.
                string arg = _json.Serialize(new { path = remotePath, mode = "overwrite", autorename = false, mute = false });
                client.DefaultRequestHeaders.Add("Dropbox-API-Arg", string.Concat(arg.Select(c => c > 127 ? "\\u" + ((int)c).ToString("x4") : c.ToString())));
                content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
                await EnsureSuccessAsync(await client.PostAsync(DropboxContentUrl + "/2/files/upload", content));
            }
        }
        /// <summary>
        /// Posts a form with a "folder" field (empty when no folder is set) and the file, to the
        /// configured base URL with trailing slashes removed plus "/files".
        /// </summary>
        private async Task UploadCustomAsync(string path)
        {
            using (var client = new HttpClient { Timeout = TimeSpan.FromMinutes(10) })
            using (var form = new MultipartFormDataContent())
            {
                client.DefaultRequestHeaders.Add("X-Api-Key", _settings.StorageServiceApiKey);
                form.Add(new StringContent(_settings.StorageFolder ?? string.Empty), "folder");
                form.Add(new StreamContent(File.OpenRead(path)), "file", Path.GetFileName(path));
                await EnsureSuccessAsync(await client.PostAsync((_settings.StorageServiceUrl ?? string.Empty).TrimEnd('/') + "/files", form));
            }
        }
        /// <summary>
        /// Trims whitespace and then slashes or backslashes from the folder; a null or blank folder
        /// yields "/" plus the file name.
        /// </summary>
        private static string JoinRemotePath(string folder, string fileName) { return (folder ?? string.Empty).Trim().Trim('/', '\\') + "/" + fileName; }
        /// <summary>
        /// Disposes the response and reads the body in both cases; on a non-success status, the
        /// code and body go into the exception message.
        /// </summary>
        private static async Task<string> EnsureSuccessAsync(HttpResponseMessage response)
        { using (response) { string body = await response.Content.ReadAsStringAsync(); if (response.IsSuccessStatusCode) return body; throw new InvalidOperationException("Depolama hizmeti yüklemeyi reddetti (" + (int)response.StatusCode + "): " + body); } }
    }
}
