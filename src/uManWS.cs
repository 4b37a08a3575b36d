/*
 * Talks to a SOAP service over HTTP with Basic authentication. GetEmployees posts a
 * notResignedEmployees request and maps each returned item element to an EmployeeUMan.
 * SendMovementsAsync turns clock movements into fixed-width text records and sends one
 * processStreams envelope per company, saving each envelope to disk before posting it. Both
 * requests are built from string templates with escaped values. The HttpClient is static, so all
 * instances share it and each constructor call replaces it along with its credentials.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security;
using System.Text;
using System.Threading.Tasks;
using System.Xml;
using track.infrastructure.logging;

namespace track.infrastructure.integration
{
    public class uManWS
    {
        public class EmployeeUMan
        {
            public string companyToken { get; set; }
            public string employeeId { get; set; }
            public string name { get; set; }
            public DateTime admissionDate { get; set; }
            /// <summary>
            /// Holds DateTime.MinValue when the reply has no resignationDate or one that cannot be
            /// parsed.
            /// </summary>
            public DateTime resignationDate { get; set; }
            public string resignationTypeId { get; set; }
            public string resignationTypeDescription { get; set; }
            public string establishmentId { get; set; }
            public string establishmentDescription { get; set; }
            public string costCenterId { get; set; }
            public string costCenterDescription { get; set; }
            public string subDivisionId { get; set; }
            public string subDivisionDescription { get; set; }
            public string departmentId { get; set; }
            public string departmentDescription { get; set; }
        }

        public class MovementUMan
        {
            public DateTime Timestamp { get; set; }
            /// <summary>
            /// The empty-string defaults let the padding in SendMovementsAsync and FormatMovement
            /// run when a caller leaves a field unset; an unset TerminalId becomes "0000".
            /// </summary>
            public string TerminalId { get; set; } = string.Empty;
            public string EmployeeCompany { get; set; } = string.Empty;
            public string EmployeeId { get; set; } = string.Empty;
        }

        private readonly string _url;
        private readonly string _username;
        private readonly string _password;
        private readonly HttpMessageHandler handler = new HttpClientHandler();
        private static HttpClient client;

        public uManWS(string url, string login, string password)
        {
            // The trailing slash keeps the base's last path segment when "EmployeeDataForTA?wsdl"
            // and "DataCollector?wsdl" are resolved against it.
            _url = url.EndsWith("/") ? url : url + "/";
            _username = login;
            _password = password;

            client = new HttpClient(handler)
            {
                BaseAddress = new Uri(_url),
                Timeout = TimeSpan.FromMinutes(1)
            };

            // Credentials are fixed for the client's lifetime; there is no token or re-login step,
            // and every request carries the same Basic header.
            var byteArray = Encoding.ASCII.GetBytes($"{login}:{password}");
            client.DefaultRequestHeaders.Authorization =
                new AuthenticationHeaderValue("Basic", Convert.ToBase64String(byteArray));
        }

        /// <summary>
        /// Teste simples de conectividade (SOAP básico)
        /// </summary>
        public async Task<bool> TestConnection()
        {
            try
            {
                string xml = BuildSoapEnvelope("",0); // empty companyToken = tested getting all employees
                var content = new StringContent(xml, Encoding.UTF8, "text/xml");
                HttpResponseMessage response = await client.PostAsync("EmployeeDataForTA?wsdl", content);
                // Only the HTTP status is checked. The SOAP body is not parsed, so a fault
                // returned with a success status still counts as connected.
                return response.IsSuccessStatusCode;
            }
            catch
            {
                // Any exception, including a timeout after one minute, is reported as false.
                return false;
            }
        }

        /// <summary>
        /// Parses SOAP response and returns the list of not resigned employees
        /// </summary>
        public async Task<List<EmployeeUMan>> GetEmployees(string companyToken = "", int numberOfDays = 30)
        {

            string xml = BuildSoapEnvelope(companyToken, numberOfDays);
            var content = new StringContent(xml, Encoding.UTF8, "text/xml");
            HttpResponseMessage response = await client.PostAsync("EmployeeDataForTA?wsdl", content);
            // Unlike TestConnection, nothing is caught here. A non-success status throws
            // HttpRequestException, and a malformed body throws from LoadXml.
            response.EnsureSuccessStatusCode();

            string responseContent = await response.Content.ReadAsStringAsync();
            var employees = new List<EmployeeUMan>();

            var xmlDoc = new XmlDocument();
            // With no resolver, DTDs or external entities referenced by the reply are not fetched.
            xmlDoc.XmlResolver = null;
            xmlDoc.LoadXml(responseContent);

            // The XPath below uses unprefixed names, so it matches return and item elements that
            // carry no namespace, at any depth.
            var nsmgr = new XmlNamespaceManager(xmlDoc.NameTable);
            nsmgr.AddNamespace("soapenv", "http://schemas.xmlsoap.org/soap/envelope/");
            nsmgr.AddNamespace("ns", "http://services.web.umanwork.com/");

            // Selects all <return> items inside notResignedEmployees
            XmlNodeList nodes = xmlDoc.SelectNodes("//return/item", nsmgr);

            foreach (XmlNode node in nodes)
            {
                // Each indexer lookup takes the first child element with that name. A missing
                // child gives a null string, and dates go through ParseDate.
                var emp = new EmployeeUMan
                {
                    companyToken = node["companyToken"]?.InnerText,
                    employeeId = node["employeeId"]?.InnerText,
                    name = node["name"]?.InnerText,
                    admissionDate = ParseDate(node["admissionDate"]),
                    resignationDate = ParseDate(node["resignationDate"]),
                    resignationTypeId = node["resignationTypeId"]?.InnerText,
                    resignationTypeDescription = node["resignationTypeDescription"]?.InnerText,
                    establishmentId = node["establishmentId"]?.InnerText,
                    establishmentDescription = node["establishmentDescription"]?.InnerText,
                    costCenterId = node["costCenterId"]?.InnerText,
                    costCenterDescription = node["costCenterDescription"]?.InnerText,
                    subDivisionId = node["subDivisionId"]?.InnerText,
                    subDivisionDescription = node["subDivisionDescription"]?.InnerText,
                    departmentId = node["departmentId"]?.InnerText,
                    departmentDescription = node["departmentDescription"]?.InnerText
                };

                employees.Add(emp);
            }

            return employees;
        }

        private string BuildSoapEnvelope(string companyToken, int numberOfDays)
        {
            // SecurityElement.Escape turns characters such as <, & and quotes into entities, so
            // the token cannot change the envelope structure. numberOfDays is an int and needs no
            // escaping.
            return $@"<?xml version=""1.0"" encoding=""utf-8""?>
<soapenv:Envelope xmlns:soapenv=""http://schemas.xmlsoap.org/soap/envelope/"" xmlns:ser=""http://services.web.umanwork.com/"">
  <soapenv:Header/>
  <soapenv:Body>
    <ser:notResignedEmployees>
      <companyToken>{SecurityElement.Escape(companyToken)}</companyToken>
      <numberOfDays>{numberOfDays}</numberOfDays>
    </ser:notResignedEmployees>
  </soapenv:Body>
</soapenv:Envelope>";
        }

        /// <summary>
        /// Missing, blank and unparseable dates all become DateTime.MinValue, so callers cannot
        /// tell them apart. TryParse uses the current culture, so the accepted formats depend on
        /// machine settings.
        /// </summary>
        private DateTime ParseDate(XmlNode node)
        {
            if (node == null || string.IsNullOrWhiteSpace(node.InnerText))
                return DateTime.MinValue;

            if (DateTime.TryParse(node.InnerText, out var dt))
                return dt;

            return DateTime.MinValue;
        }

        /// <summary>
        /// Envia movimentos de ponto para o serviço uMan usando SOAP
        /// </summary>
        public async Task<bool> SendMovementsAsync(List<MovementUMan> movements)
        {
            // Null or empty input returns false without sending anything, the same result as a
            // failed post.
            if (movements == null || movements.Count == 0)
                return false;

            // Group movements by EmployeeCompany
            var movementsByCompany = movements.GroupBy(m => m.EmployeeCompany.PadLeft(3, '0'));
            bool allSuccess = true;

            // Keys are padded to three digits, so companies "7", "07" and "007" share one group
            // and one envelope under "007". Codes longer than three characters stay as they are.
            foreach (var group in movementsByCompany)
            {
                string companyCode = group.Key;

                // Formata cada movimento no padrão uMan
                var streams = group.Select(move => FormatMovement(move)).ToList();

                // The company token in the envelope is padded to three digits, while each stream
                // pads the company code to four.
                string xml = BuildMovementsEnvelope(streams, companyCode);
                var content = new StringContent(xml, Encoding.UTF8, "text/xml");

                // --------------------------------------------------
                // LOG DO XML GERADO
                // --------------------------------------------------
                string logDirectory = Path.Combine(
                    AppDomain.CurrentDomain.BaseDirectory,
                    "Logs",
                    "MovementsXml"
                );

                Directory.CreateDirectory(logDirectory);

                string timestamp = DateTime.Now.ToString("yyyyMMdd_HHmmssfff");
                string filePath = Path.Combine(
                    logDirectory,
                    $"uman_{companyCode}_{timestamp}.xml"
                );

                // The file is written before the post, so the envelope stays on disk even when
                // sending fails. An IO error here throws and skips the remaining groups.
                File.WriteAllText(filePath, xml, Encoding.UTF8);

                AppLog.Log.Debug($"uMan XML: {xml}");
                // --------------------------------------------------

                HttpResponseMessage response =
                    await client.PostAsync("DataCollector?wsdl", content);

                // Only the HTTP status is checked. A failed group sets the result to false, but
                // the loop still sends the other groups. Network exceptions are not caught and end
                // the loop.
                if (!response.IsSuccessStatusCode)
                {
                    allSuccess = false;
                    AppLog.Log.Debug($"uMan respnse: {response.StatusCode}, {response.RequestMessage}");
                }
            }

            // True only if every group's post returned a success status.
            return allSuccess;

        }

        /// <summary>
        /// Fixed 28-character record, e.g. terminal "12", 2024-03-05 08:30:00, company "7",
        /// employee "45" gives "0012"+"30"+"20240305083000"+"0007"+"0045".
        /// </summary>
        private string FormatMovement(MovementUMan move)
        {
            // 4 terminal + 2 acção + 14 timestamp + 4 companyToken + 4 employeeId
            // timestamp: aaaammddHHmmss
            string timestampStr = move.Timestamp.ToString("yyyyMMddHHmmss");

            // PadLeft never truncates, so values longer than four characters lengthen the
            // record and shift later fields.
            return move.TerminalId.PadLeft(4, '0')
                    + "30"
                    + timestampStr
                    + move.EmployeeCompany.PadLeft(4, '0')
                    + move.EmployeeId.PadLeft(4, '0');
        }

        /// <summary>
        /// Each record becomes one item element on its own line. The "000" default for companyCode
        /// applies only when no code is passed, and SendMovementsAsync always passes one.
        /// </summary>
        private string BuildMovementsEnvelope(List<string> streams, string companyCode = "000")
        {
            // Cada movimento é um item <item>
            var sb = new StringBuilder();
            foreach (var s in streams)
            {
                sb.AppendLine($"<item>{SecurityElement.Escape(s)}</item>");
            }

            return $@"<?xml version=""1.0"" encoding=""utf-8""?>
<soapenv:Envelope xmlns:soapenv=""http://schemas.xmlsoap.org/soap/envelope/"" xmlns:ser=""http://services.web.umanwork.com/"">
  <soapenv:Header/>
  <soapenv:Body>
    <ser:processStreams>
      <streams>
        {sb.ToString()}
      </streams>
      <companyToken>{SecurityElement.Escape(companyCode)}</companyToken>
    </ser:processStreams>
  </soapenv:Body>
</soapenv:Envelope>";
        }

    }
}
