/*
 * Wraps an HTTP API that requires an OAuth password-grant token. AuthenticateAsync posts the Basic
 * client credentials, username and password to the auth server, then stores the returned access
 * token as the Bearer header of the API client. The public fetch and post methods all go through
 * SendWithRetryAsync, which authenticates lazily when no token is held and, on a 401 reply,
 * authenticates again and repeats the request once. Failures are logged and returned as empty
 * lists or (false, message) tuples instead of being thrown. The two HttpClient fields are static,
 * so all instances share them and each constructor call replaces them.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using track.application.Interfaces;
using track.infrastructure.logging;


namespace track.infrastructure.integration
{
    public class UnikpeopleApi
    {
        private readonly ILogicContext _logic;
        private readonly string _authUrl;
        private readonly string _apiUrl;
        private readonly string _authorizationCode; // Basic base64(client_id:client_secret)
        private readonly string _username;
        private readonly string _password;
        /// <summary>
        /// Set only by AuthenticateAsync. Null or empty means EnsureAuthenticatedAsync fetches a
        /// token before the next request. Expiry is not tracked, so an expired token is noticed
        /// only through a 401 reply.
        /// </summary>
        private string _accessToken; // Bearer token
        private static HttpClient _authClient;
        private static HttpClient _apiClient;
        private readonly HttpMessageHandler _handler = new HttpClientHandler();

        public UnikpeopleApi(ILogicContext logic, string authUrl, string apiUrl, string authorizationCode, string username, string password)
        {
            _logic = logic;
            _authUrl = authUrl.EndsWith("/") ? authUrl : authUrl + "/";
            _apiUrl = apiUrl.EndsWith("/") ? apiUrl : apiUrl + "/";
            _authorizationCode = authorizationCode;
            _username = username;
            _password = password;

            // The token call gets a one-minute timeout and data calls get two minutes.
            _authClient = new HttpClient(_handler)
            {
                BaseAddress = new Uri(_authUrl),
                Timeout = TimeSpan.FromMinutes(1)
            };
            _apiClient = new HttpClient(new HttpClientHandler())
            {
                BaseAddress = new Uri(_apiUrl),
                Timeout = TimeSpan.FromMinutes(2)
            };
        }

        public async Task<bool> AuthenticateAsync()
        {
            try
            {
                // Default headers are cleared first so a repeated call replaces the Basic
                // Authorization value on the shared client instead of adding a second one.
                _authClient.DefaultRequestHeaders.Clear();
                _authClient.DefaultRequestHeaders.Add("Authorization", $"Basic {_authorizationCode}");

                // Form-encoded body of an OAuth 2.0 resource owner password grant.
                var formContent = new FormUrlEncodedContent(new[]
                {
                    new KeyValuePair<string, string>("username", _username),
                    new KeyValuePair<string, string>("password", _password),
                    new KeyValuePair<string, string>("grant_type", "password")
                });

                var response = await _authClient.PostAsync("oauth/token", formContent).ConfigureAwait(false);

                if (response.IsSuccessStatusCode)
                {
                    string responseBody = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                    var tokenResponse = JsonConvert.DeserializeObject<TokenResponse>(responseBody);
                    // If the body has no access_token, or is the literal null, the token becomes
                    // null. The method then returns false even though the status was successful.
                    _accessToken = tokenResponse?.access_token;

                    // Set as a default header, so every later request on the API client carries
                    // this token until the next authentication replaces it.
                    _apiClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", _accessToken);
                    return !string.IsNullOrEmpty(_accessToken);
                }
                else
                {
                    // On a non-success status the previous token and Bearer header stay as they
                    // were.
                    string errorBody = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                    AppLog.Log.Error($"Unikpeople authentication failed: {response.StatusCode} - {errorBody}");
                    return false;
                }
            }
            catch (Exception ex)
            {
                // Network errors, timeouts and JSON parse errors all end here and are reported as
                // false.
                AppLog.Log.Error("Unikpeople AuthenticateAsync error", ex);
                return false;
            }
        }

        public async Task<bool> TestConnectionAsync()
        {
            // Always requests a fresh token, even when one is already held.
            return await AuthenticateAsync().ConfigureAwait(false);
        }

        private async Task<bool> EnsureAuthenticatedAsync()
        {
            if (string.IsNullOrEmpty(_accessToken))
            {
                return await AuthenticateAsync().ConfigureAwait(false);
            }
            return true;
        }

        /// <summary>
        /// Returns null only when no token could be obtained, and callers treat null as an
        /// authentication failure. A 401 causes one re-authentication and one more call of the same
        /// lambda. If re-authentication fails, the first 401 response is returned, and a second 401
        /// is also returned as is.
        /// </summary>
        private async Task<HttpResponseMessage> SendWithRetryAsync(Func<Task<HttpResponseMessage>> requestFunc)
        {
            if (!await EnsureAuthenticatedAsync().ConfigureAwait(false))
            {
                return null;
            }

            var response = await requestFunc().ConfigureAwait(false);

            if (response.StatusCode == HttpStatusCode.Unauthorized)
            {
                if (await AuthenticateAsync().ConfigureAwait(false))
                {
                    response = await requestFunc().ConfigureAwait(false);
                }
            }

            return response;
        }

        public async Task<List<UnikpeopleEmployee>> GetEmployeesAsync(string codigoEntidade)
        {
            try
            {
                var response = await SendWithRetryAsync(() => _apiClient.GetAsync($"colaboradores/{codigoEntidade}")).ConfigureAwait(false);

                if (response != null && response.IsSuccessStatusCode)
                {
                    string responseBody = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                    // A body of "null" deserializes to null, which is replaced by an empty list.
                    return JsonConvert.DeserializeObject<List<UnikpeopleEmployee>>(responseBody) ?? new List<UnikpeopleEmployee>();
                }
                else if (response != null)
                {
                    string errorBody = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                    AppLog.Log.Error($"Unikpeople GetEmployeesAsync failed: {response.StatusCode} - {errorBody}");
                }
            }
            catch (Exception ex)
            {
                AppLog.Log.Error("Unikpeople GetEmployeesAsync error", ex);
            }

            // Reached on authentication failure, an error status or an exception. Every failure
            // therefore yields an empty list, which callers cannot tell apart from an entity with
            // no employees.
            return new List<UnikpeopleEmployee>();
        }

        public async Task<(bool success, string message)> PostAssiduityAsync(List<UnikpeopleAssiduityRecord> records)
        {
            try
            {
                // The whole list goes as one JSON array in a single request. Property names are
                // serialized exactly as declared, in snake case.
                string json = JsonConvert.SerializeObject(records);
                var httpContent = new StringContent(json, Encoding.UTF8, "application/json");

                var response = await SendWithRetryAsync(() => _apiClient.PostAsync("assiduidade", httpContent)).ConfigureAwait(false);

                if (response != null && response.IsSuccessStatusCode)
                {
                    return (true, "OK");
                }
                else if (response != null)
                {
                    string errorBody = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                    AppLog.Log.Error($"Unikpeople PostAssiduityAsync failed: {response.StatusCode} - {errorBody}");
                    // The message joins the status name and the body, so a 400 reply with body "x"
                    // gives "BadRequest: x".
                    return (false, $"{response.StatusCode}: {errorBody}");
                }
            }
            catch (Exception ex)
            {
                AppLog.Log.Error("Unikpeople PostAssiduityAsync error", ex);
                return (false, ex.Message);
            }

            // Reached only when SendWithRetryAsync returned null, that is, when no token could be
            // obtained.
            return (false, "Authentication failed");
        }

        /// <summary>
        /// Same flow and the same four possible results as PostAssiduityAsync, but posting to
        /// "horas-extra" instead of "assiduidade".
        /// </summary>
        public async Task<(bool success, string message)> PostExtraHoursAsync(List<UnikpeopleExtraHourRecord> records)
        {
            try
            {
                string json = JsonConvert.SerializeObject(records);
                var httpContent = new StringContent(json, Encoding.UTF8, "application/json");

                var response = await SendWithRetryAsync(() => _apiClient.PostAsync("horas-extra", httpContent)).ConfigureAwait(false);

                if (response != null && response.IsSuccessStatusCode)
                {
                    return (true, "OK");
                }
                else if (response != null)
                {
                    string errorBody = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                    AppLog.Log.Error($"Unikpeople PostExtraHoursAsync failed: {response.StatusCode} - {errorBody}");
                    return (false, $"{response.StatusCode}: {errorBody}");
                }
            }
            catch (Exception ex)
            {
                AppLog.Log.Error("Unikpeople PostExtraHoursAsync error", ex);
                return (false, ex.Message);
            }

            return (false, "Authentication failed");
        }

        /// <summary>
        /// AuthenticateAsync reads only access_token from this reply.
        /// </summary>
        private class TokenResponse
        {
            public string access_token { get; set; }
            public string token_type { get; set; }
            public string refresh_token { get; set; }
            public int expires_in { get; set; }
            public string scope { get; set; }
        }

        /// <summary>
        /// Property names match the JSON keys one to one. Dates and contract hours are kept as
        /// strings in whatever format the API returns.
        /// </summary>
        public class UnikpeopleEmployee
        {
            public string codigo_entidade { get; set; }
            public string num_funcionario { get; set; }
            public string nome { get; set; }
            public string email { get; set; }
            public string nif { get; set; }
            public string sexo { get; set; }
            public string data_nascimento { get; set; }
            public string tipo_pessoa { get; set; }
            public string tipo_contrato { get; set; }
            public string horas_contrato { get; set; }
            public string data_admissao { get; set; }
            public string data_demissao { get; set; }
            public bool ativo { get; set; }
            public string departamento { get; set; }
            public string centro_custo { get; set; }
            public string categoria { get; set; }
            public string funcao { get; set; }
        }

        /// <summary>
        /// Record shape serialized by PostAssiduityAsync. Dates and times are strings sent exactly
        /// as the caller set them.
        /// </summary>
        public class UnikpeopleAssiduityRecord
        {
            public string codigo_entidade { get; set; }
            public string num_funcionario { get; set; }
            public string data_inicio { get; set; }
            public string data_fim { get; set; }
            public string hora_inicio { get; set; }
            public string hora_fim { get; set; }
            public string codigo { get; set; }
            public decimal quantidade { get; set; }
            public int qnt_subsidios { get; set; }
        }

        /// <summary>
        /// Like the assiduity record, but with a single date, no end date, and tipo in place of
        /// codigo.
        /// </summary>
        public class UnikpeopleExtraHourRecord
        {
            public string codigo_entidade { get; set; }
            public string num_funcionario { get; set; }
            public string data_inicio { get; set; }
            public string hora_inicio { get; set; }
            public string hora_fim { get; set; }
            public string tipo { get; set; }
            public decimal quantidade { get; set; }
            public int qnt_subsidios { get; set; }
        }
    }
}
