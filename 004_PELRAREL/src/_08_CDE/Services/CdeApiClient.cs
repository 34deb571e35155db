using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PelraRel._08_CDE.Models;

namespace PelraRel._08_CDE.Services
{
    /// <summary>
    /// CDE (СОД) серверининг HTTP/JSON клиенти: логин, лойиҳалар, ҳужжатлар ва версиялар,
    /// ҳолат (ISO 19650), иш режаси, параметр қоидалари, иш бўлаклари. Сервер манзили —
    /// фойдаланувчи формада ёзгани.
    /// </summary>
    public sealed class CdeApiClient : IDisposable
    {
        private readonly HttpClient _http;

        /// <summary>Манзил текширилади: схемаси йўқ бўлса "http://" қўшилади, охиридаги "/" олинади.</summary>
        public CdeApiClient(string server)
        {
            string s = (server ?? "").Trim().TrimEnd('/');
            if (s.Length == 0) throw new ArgumentException(Core.Localization.Lang.Pick("CDE сервер манзилини киритинг.", "Укажите адрес сервера СОД."));
            if (!s.StartsWith("http://", StringComparison.OrdinalIgnoreCase) && !s.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                s = "http://" + s;
            Server = s;
            _http = new HttpClient { BaseAddress = new Uri(s + "/"), Timeout = TimeSpan.FromMinutes(10) };
        }

        public string Server { get; }

        public async Task LoginAsync(string userName, string password)
        {
            JObject r = await SendAsync<JObject>(HttpMethod.Post, "api/auth/login", new { userName, password }).ConfigureAwait(false);
            _http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", (string)r["token"]);
        }

        public Task<List<CdeProjectDto>> GetProjectsAsync() =>
            SendAsync<List<CdeProjectDto>>(HttpMethod.Get, "api/projects", null);

        public Task<CdeProjectDetailsDto> GetProjectAsync(Guid projectId) =>
            SendAsync<CdeProjectDetailsDto>(HttpMethod.Get, "api/projects/" + projectId, null);

        public Task<List<CdeDocumentDto>> GetDocumentsAsync(Guid projectId) =>
            SendAsync<List<CdeDocumentDto>>(HttpMethod.Get, "api/projects/" + projectId + "/documents", null);

        public Task<List<CdeDocumentVersionDto>> GetVersionsAsync(Guid documentId) =>
            SendAsync<List<CdeDocumentVersionDto>>(HttpMethod.Get, "api/documents/" + documentId + "/versions", null);

        public Task PromoteDocumentAsync(Guid documentId, string status) =>
            SendAsync<JObject>(HttpMethod.Post, "api/documents/" + documentId + "/status", new { status });

        /// <summary>Ҳужжатни ким ишлаяпти; қулф бўлмаса null.</summary>
        public async Task<CdeLockInfoDto> GetLockAsync(Guid documentId)
        {
            CdeLockStateDto s = await SendAsync<CdeLockStateDto>(HttpMethod.Get, "api/documents/" + documentId + "/lock", null).ConfigureAwait(false);
            return s != null && s.locked ? s.item : null;
        }

        /// <summary>Версия файлини юклаб олади: аввал ёнидаги вақтинча файлга, сўнг ўрнига.</summary>
        public async Task DownloadToFileAsync(Guid documentId, int versionNo, string path)
        {
            using (HttpResponseMessage resp = await _http.GetAsync("api/documents/" + documentId + "/versions/" + versionNo + "/content").ConfigureAwait(false))
            {
                await EnsureOk(resp).ConfigureAwait(false);
                string part = path + ".part";
                using (var f = File.Create(part))
                    await resp.Content.CopyToAsync(f).ConfigureAwait(false);
                if (File.Exists(path)) File.Delete(path);
                File.Move(part, path);
            }
        }

        /// <summary>Файлни лойиҳага юклайди: шу номли ҳужжат бўлса — янги версия, бўлмаса — WIP'да янги ҳужжат.</summary>
        public async Task<CdeDocumentDto> UploadAsync(Guid projectId, string filePath, string discipline, string comment)
        {
            string url = "api/projects/" + projectId + "/documents?fileName=" + Uri.EscapeDataString(Path.GetFileName(filePath))
                + "&discipline=" + Uri.EscapeDataString(discipline ?? "") + "&comment=" + Uri.EscapeDataString(comment ?? "");
            using (var content = new ByteArrayContent(File.ReadAllBytes(filePath)))
            using (HttpResponseMessage resp = await _http.PostAsync(url, content).ConfigureAwait(false))
                return await Read<CdeDocumentDto>(resp).ConfigureAwait(false);
        }

        public Task<CdeWorkPlanSyncResultDto> SyncWorkPlanAsync(Guid projectId, string section, string model, List<CdeRevitSheetDto> sheets) =>
            SendAsync<CdeWorkPlanSyncResultDto>(HttpMethod.Post, "api/projects/" + projectId + "/workplan/sync", new { section, model, sheets });

        public Task<List<ModelRuleEngine.Rule>> GetRulesAsync(Guid projectId) =>
            SendAsync<List<ModelRuleEngine.Rule>>(HttpMethod.Get, "api/projects/" + projectId + "/rules", null);

        public Task LoadDefaultRulesAsync(Guid projectId) =>
            SendAsync<JArray>(HttpMethod.Post, "api/projects/" + projectId + "/rules/defaults", new { });

        /// <summary>Текширув натижаси (CdeJson матни) лойиҳага ёзилади.</summary>
        public Task PostRuleRunAsync(Guid projectId, string json) =>
            SendAsync<JObject>(HttpMethod.Post, "api/projects/" + projectId + "/rule-runs", JObject.Parse(json));

        public Task<List<CdeZoneDto>> GetZonesAsync(Guid projectId) =>
            SendAsync<List<CdeZoneDto>>(HttpMethod.Get, "api/projects/" + projectId + "/zones", null);

        /// <summary>Иш бўлагига элементлар ва ҳажмлар (CdeJson матни) ёзилади.</summary>
        public Task<CdeZoneDto> SendZoneElementsAsync(Guid zoneId, string json) =>
            SendAsync<CdeZoneDto>(HttpMethod.Post, "api/zones/" + zoneId + "/elements", JObject.Parse(json));

        /// <summary>Лойиҳанинг тешик вазифалари; sourceModel ва status бўш бўлса — барчаси.</summary>
        public Task<List<CdeOpeningTaskDto>> GetOpeningsAsync(Guid projectId, string sourceModel, string status) =>
            SendAsync<List<CdeOpeningTaskDto>>(HttpMethod.Get, "api/projects/" + projectId + "/openings?sourceModel=" + Uri.EscapeDataString(sourceModel ?? "")
                + "&status=" + Uri.EscapeDataString(status ?? ""), null);

        /// <summary>
        /// MEP моделининг барча вазифалари (CdeJson матнлари) юборилади: toleranceMm ичида сурилгани эски рақамини сақлайди,
        /// юборилмагани бекор қилинади. Шу моделнинг вазифалари қайтади.
        /// </summary>
        public Task<List<CdeOpeningTaskDto>> SendOpeningsAsync(Guid projectId, string sourceModel, double toleranceMm, IEnumerable<string> items)
        {
            var list = new JArray();
            foreach (string json in items) list.Add(JObject.Parse(json));
            return SendAsync<List<CdeOpeningTaskDto>>(HttpMethod.Post, "api/projects/" + projectId + "/openings/sync", new { sourceModel, toleranceMm, items = list });
        }

        /// <summary>Тасдиқлаш ёки сабаб билан рад этиш; сервердаги янги ҳолати қайтади.</summary>
        public Task<CdeOpeningTaskDto> DecideOpeningAsync(Guid openingId, bool approve, string reason) =>
            SendAsync<CdeOpeningTaskDto>(HttpMethod.Post, "api/openings/" + openingId + "/decision", new { approve, reason });

        /// <summary>Тасдиқланган вазифа моделда кесилди.</summary>
        public Task<CdeOpeningTaskDto> CutOpeningAsync(Guid openingId) =>
            SendAsync<CdeOpeningTaskDto>(HttpMethod.Post, "api/openings/" + openingId + "/cut", new { });

        public Task<List<CdeOpeningEventDto>> GetOpeningHistoryAsync(Guid openingId) =>
            SendAsync<List<CdeOpeningEventDto>>(HttpMethod.Get, "api/openings/" + openingId + "/history", null);

        public Task CommentOpeningAsync(Guid openingId, string text) =>
            SendAsync<JObject>(HttpMethod.Post, "api/openings/" + openingId + "/comments", new { text });

        public void Dispose() => _http.Dispose();

        // ---- ёрдамчилар ----

        private async Task<T> SendAsync<T>(HttpMethod method, string url, object body)
        {
            using (var req = new HttpRequestMessage(method, url))
            {
                if (body != null)
                    req.Content = new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json");
                using (HttpResponseMessage resp = await _http.SendAsync(req).ConfigureAwait(false))
                    return await Read<T>(resp).ConfigureAwait(false);
            }
        }

        private static async Task<T> Read<T>(HttpResponseMessage resp)
        {
            await EnsureOk(resp).ConfigureAwait(false);
            string text = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
            return string.IsNullOrWhiteSpace(text) ? default(T) : JsonConvert.DeserializeObject<T>(text);
        }

        /// <summary>Сервер хатоси унинг ўз матни билан чиқарилади ("error" майдони), бўлмаса HTTP ҳолати.</summary>
        private static async Task EnsureOk(HttpResponseMessage resp)
        {
            if (resp.IsSuccessStatusCode) return;
            string text = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
            string error = null;
            try { error = (string)JObject.Parse(text)["error"]; } catch { }
            throw new InvalidOperationException("CDE: " + (error ?? ((int)resp.StatusCode + " " + resp.ReasonPhrase)));
        }
    }
}
