using System;
using System.Net.Http;
using System.Runtime.Serialization;
using System.Text;

namespace PelraRel.Core.Licensing
{
    /// <summary>
    /// Calls the licence server at LicenseConfig.ServerUrl. Every call is synchronous and returns an
    /// ApiResponse; when the server can't be reached the answer is Ok = false, Error = "error".
    /// </summary>
    public static class LicenseApiClient
    {
        [DataContract]
        private sealed class Request
        {
            [DataMember(Name = "deviceId", EmitDefaultValue = false)] public string DeviceId { get; set; }
            [DataMember(Name = "deviceName", EmitDefaultValue = false)] public string DeviceName { get; set; }
            [DataMember(Name = "region", EmitDefaultValue = false)] public string Region { get; set; }
            [DataMember(Name = "pluginVersion", EmitDefaultValue = false)] public string PluginVersion { get; set; }
            [DataMember(Name = "key", EmitDefaultValue = false)] public string Key { get; set; }
            [DataMember(Name = "email", EmitDefaultValue = false)] public string Email { get; set; }
            [DataMember(Name = "password", EmitDefaultValue = false)] public string Password { get; set; }
            [DataMember(Name = "code", EmitDefaultValue = false)] public string Code { get; set; }
            [DataMember(Name = "phone", EmitDefaultValue = false)] public string Phone { get; set; }
            [DataMember(Name = "plan", EmitDefaultValue = false)] public string Plan { get; set; }
            [DataMember(Name = "provider", EmitDefaultValue = false)] public string Provider { get; set; }
            [DataMember(Name = "orderId", EmitDefaultValue = false)] public string OrderId { get; set; }
            [DataMember(Name = "removeDeviceId", EmitDefaultValue = false)] public string RemoveDeviceId { get; set; }
        }

        private static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };

        public static ApiResponse Plans() => Post("/api/plans", new Request());

        public static ApiResponse Activate(string key) => Post("/api/activate", new Request { Key = key });

        public static ApiResponse Deactivate(string key, string deviceId) => Post("/api/deactivate", new Request { Key = key, RemoveDeviceId = deviceId });

        public static ApiResponse Login(string email, string password) => Post("/api/login", new Request { Email = email, Password = password });

        public static ApiResponse RequestCode(string email) => Post("/api/request-code", new Request { Email = email });

        public static ApiResponse SetPassword(string email, string code, string password) => Post("/api/set-password", new Request { Email = email, Code = code, Password = password });

        public static ApiResponse StartTrial(string email) => Post("/api/trial", new Request { Email = email });

        public static ApiResponse Devices(string key) => Post("/api/devices", new Request { Key = key });

        public static ApiResponse CreateOrder(string email, string phone, string planCode, string provider) => Post("/api/order", new Request { Email = email, Phone = phone, Plan = planCode, Provider = provider });

        public static ApiResponse OrderStatus(string orderId) => Post("/api/order-status", new Request { OrderId = orderId });

        public static ApiResponse Recover() => Post("/api/recover", new Request());

        public static ApiResponse Notices() => Post("/api/notices", new Request());

        private static ApiResponse Post(string path, Request body)
        {
            try
            {
                body.DeviceId = MachineId.Get();
                body.DeviceName = MachineId.DeviceName;
                body.Region = UserRegion.Get();
                body.PluginVersion = typeof(LicenseApiClient).Assembly.GetName().Version.ToString();
                var content = new StringContent(Json.Serialize(body), Encoding.UTF8, "application/json");
                using (var resp = Http.PostAsync(LicenseConfig.ServerUrl.TrimEnd('/') + path, content).GetAwaiter().GetResult())
                {
                    string json = resp.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                    ApiResponse r = null;
                    try { r = Json.Deserialize<ApiResponse>(json); } catch { }
                    return r ?? new ApiResponse { Ok = false, Error = "error", Message = "Сервер жавоби ўқилмади (" + (int)resp.StatusCode + ")." };
                }
            }
            catch (Exception ex)
            {
                return new ApiResponse { Ok = false, Error = "error", Message = "Лицензия серверига уланиб бўлмади: " + ex.GetBaseException().Message };
            }
        }
    }
}
