/*
 * xUnit tests that start the Stubs web app through StubFixture, point the uManWS and UnikpeopleApi
 * clients at it over loopback HTTP, and check both what the clients return and what the server
 * kept. The server keeps records in static collections (Movements, Assiduity, ExtraHours, Tokens)
 * that last the whole run and are shared by every test. So each test either clears a collection
 * first or reads only a count or its last item. Url is set only once InitializeAsync has started
 * the app.
 */
using Microsoft.AspNetCore.Builder;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using track.infrastructure.integration;
using track.stubs;
using Xunit;

// Both clients keep their HttpClients in static fields.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace track.tests
{
    /// <summary>
    /// Starts the stand-ins on a free loopback port, with employees dated relative to today and
    /// tokens that expire after two seconds.
    /// </summary>
    public class StubFixture : IAsyncLifetime
    {
        /// <summary>
        /// Started in InitializeAsync and stopped in DisposeAsync; every test in JobTests talks to
        /// this one instance.
        /// </summary>
        public WebApplication App { get; private set; }
        /// <summary>
        /// Taken from App.Urls after StartAsync, so it carries the port actually bound rather than
        /// the 0 asked for.
        /// </summary>
        public string Url { get; private set; }

        /// <summary>
        /// A yyyy-MM-dd date relative to today, the form the server parses; Day(-10) is ten days
        /// before today.
        /// </summary>
        public static string Day(int days) => DateTime.Today.AddDays(days).ToString("yyyy-MM-dd");

        public async Task InitializeAsync()
        {
            // A fresh file name per run ("N" gives 32 hex digits without hyphens), so concurrent
            // runs do not overwrite each other's data.
            string file = Path.Combine(Path.GetTempPath(), $"employees-{Guid.NewGuid():N}.json");
            // The uMan dates are chosen for a 30-day window: 0001 never resigned and 0002 resigned
            // 10 days ago, so both are kept; 0003 resigned 400 days ago and is dropped; 0004
            // belongs to company 008.
            File.WriteAllText(file, JsonSerializer.Serialize(new
            {
                uman = new object[]
                {
                    new { companyToken = "007", employeeId = "0001", name = "Ana Costa", admissionDate = Day(-1000), departmentId = "D1" },
                    new { companyToken = "007", employeeId = "0002", name = "Rui Sousa", admissionDate = Day(-900), resignationDate = Day(-10) },
                    new { companyToken = "007", employeeId = "0003", name = "Eva Reis", admissionDate = Day(-900), resignationDate = Day(-400) },
                    new { companyToken = "008", employeeId = "0004", name = "Luis Melo", admissionDate = Day(-100) }
                },
                unikpeople = new object[]
                {
                    new { codigo_entidade = "E01", num_funcionario = "101", nome = "Joana Pires", ativo = true },
                    new { codigo_entidade = "E01", num_funcionario = "102", nome = "Pedro Alves", ativo = false },
                    new { codigo_entidade = "E02", num_funcionario = "201", nome = "Sofia Matos", ativo = true }
                }
            }));
            // Command-line arguments override configuration: port 0 lets the OS pick a free port,
            // the data file replaces the configured one, and tokens last only 2 seconds so the
            // expiry test can wait them out.
            App = Stubs.Build(new[] { "--urls=http://127.0.0.1:0", $"--EmployeesFile={file}", "--Unikpeople:TokenLifetimeSeconds=2" });
            await App.StartAsync();
            Url = App.Urls.First();
        }

        public async Task DisposeAsync()
        {
            await App.DisposeAsync();
        }
    }

    /// <summary>
    /// IClassFixture builds one StubFixture for all tests in this class and injects it into each
    /// test instance.
    /// </summary>
    public class JobTests : IClassFixture<StubFixture>
    {
        private readonly StubFixture _stub;

        public JobTests(StubFixture stub)
        {
            _stub = stub;
        }

        /// <summary>
        /// The credentials must match the server's uMan login; any other password is answered 401
        /// by the group filter.
        /// </summary>
        private uManWS Uman(string password = "uman-pass")
        {
            return new uManWS($"{_stub.Url}/uman", "uman", password);
        }

        /// <summary>
        /// Unlike the example program, these base URLs have no trailing slash.
        /// </summary>
        private UnikpeopleApi Unikpeople(string password = "track-pass")
        {
            string authorizationCode = Convert.ToBase64String(Encoding.ASCII.GetBytes("track:track-secret"));
            return new UnikpeopleApi(null, $"{_stub.Url}/unikpeople/auth", $"{_stub.Url}/unikpeople/api", authorizationCode, "track-user", password);
        }

        /// <summary>
        /// Builds a valid extra-hours record for E01/102 today; only the start time varies, so a
        /// test can tell its record apart or make it invalid.
        /// </summary>
        private static UnikpeopleApi.UnikpeopleExtraHourRecord ExtraHour(string horaInicio)
        {
            return new UnikpeopleApi.UnikpeopleExtraHourRecord { codigo_entidade = "E01", num_funcionario = "102", data_inicio = StubFixture.Day(0), hora_inicio = horaInicio, hora_fim = "20:00", tipo = "HE50", quantidade = 2 };
        }

        [Fact]
        public async Task UmanTestConnection()
        {
            Assert.True(await Uman().TestConnection());
        }

        [Fact]
        public async Task UmanGetEmployeesOfOneCompanyNotResignedWithinTheDays()
        {
            // With 30 days the server keeps 007's employees who have not resigned or resigned
            // within the window, so only 0001 and 0002 come back.
            var employees = await Uman().GetEmployees("007", 30);

            Assert.Equal(new[] { "0001", "0002" }, employees.Select(e => e.employeeId));
            Assert.Equal("Ana Costa", employees[0].name);
            Assert.Equal("D1", employees[0].departmentId);
            Assert.Equal(DateTime.Today.AddDays(-1000), employees[0].admissionDate);
            // The server leaves out properties that are null in the data file, so 0001's item has
            // no resignationDate and the test expects DateTime's default.
            Assert.Equal(DateTime.MinValue, employees[0].resignationDate);
            Assert.Equal(DateTime.Today.AddDays(-10), employees[1].resignationDate);
        }

        [Fact]
        public async Task UmanSendMovementsPostsAndLogsOneGroupPerCompany()
        {
            // Removing the log folder first means the count below sees only files written by this
            // call.
            string logDirectory = Path.Combine(AppContext.BaseDirectory, "Logs", "MovementsXml");
            if (Directory.Exists(logDirectory))
                Directory.Delete(logDirectory, true);
            Stubs.Movements.Clear();
            // A fixed time makes every stream string exact.
            var at = new DateTime(2024, 3, 5, 8, 30, 0);
            var movements = new List<uManWS.MovementUMan>
            {
                new uManWS.MovementUMan { Timestamp = at, TerminalId = "12", EmployeeCompany = "7", EmployeeId = "45" },
                new uManWS.MovementUMan { Timestamp = at.AddHours(9), TerminalId = "12", EmployeeCompany = "8", EmployeeId = "4" },
                new uManWS.MovementUMan { Timestamp = at.AddHours(9), TerminalId = "3", EmployeeCompany = "7", EmployeeId = "1" }
            };

            Assert.True(await Uman().SendMovementsAsync(movements));

            // Records come grouped by company, in input order within a group. The first one traces
            // as terminal "12" padded to 0012, the two digits 30, the 14-digit timestamp of at,
            // company "7" as 0007 and employee "45" as 0045. The group key "007" is three digits.
            Assert.Equal(new[]
            {
                ("007", "0012302024030508300000070045"),
                ("007", "0003302024030517300000070001"),
                ("008", "0012302024030517300000080004")
            }, Stubs.Movements);
            // Sorted by name, so company 007's file comes before 008's.
            var files = Directory.GetFiles(logDirectory).Select(Path.GetFileName).OrderBy(f => f).ToList();
            Assert.Equal(2, files.Count);
            Assert.StartsWith("uman_007_", files[0]);
            Assert.StartsWith("uman_008_", files[1]);
            Assert.Contains("<item>0012302024030517300000080004</item>", File.ReadAllText(Path.Combine(logDirectory, files[1])));
        }

        [Fact]
        public async Task UmanWithWrongPasswordFails()
        {
            // The test expects a wrong password to give false from TestConnection but an
            // HttpRequestException from GetEmployees.
            Assert.False(await Uman("wrong").TestConnection());
            await Assert.ThrowsAsync<HttpRequestException>(() => Uman("wrong").GetEmployees("007"));
        }

        [Fact]
        public async Task UmanSendMovementsIsFalseForNoMovementsAndForARefusedRecord()
        {
            Stubs.Movements.Clear();
            // An empty list is expected to give false.
            Assert.False(await Uman().SendMovementsAsync(new List<uManWS.MovementUMan>()));

            // A five-digit employee does not fit the four-digit field, and the server refuses any
            // record that is not exactly 28 digits; the test expects false and nothing kept.
            var tooLong = new uManWS.MovementUMan { Timestamp = DateTime.Now, TerminalId = "12", EmployeeCompany = "7", EmployeeId = "12345" };
            Assert.False(await Uman().SendMovementsAsync(new List<uManWS.MovementUMan> { tooLong }));
            Assert.Empty(Stubs.Movements);
        }

        [Fact]
        public async Task UnikpeopleAuthenticates()
        {
            Assert.True(await Unikpeople().TestConnectionAsync());
        }

        [Fact]
        public async Task UnikpeopleGetEmployeesOfOneEntity()
        {
            var employees = await Unikpeople().GetEmployeesAsync("E01");

            // Only the two E01 employees match; the order and the ativo flags come through as in
            // the data file.
            Assert.Equal(new[] { "Joana Pires", "Pedro Alves" }, employees.Select(e => e.nome));
            Assert.Equal(new[] { true, false }, employees.Select(e => e.ativo));
        }

        [Fact]
        public async Task UnikpeoplePostAssiduity()
        {
            // No hora fields are set, which the server allows because it checks times only when
            // present.
            var record = new UnikpeopleApi.UnikpeopleAssiduityRecord { codigo_entidade = "E02", num_funcionario = "201", data_inicio = StubFixture.Day(-1), data_fim = StubFixture.Day(-1), codigo = "FJ", quantidade = 8 };

            Assert.Equal((true, "OK"), await Unikpeople().PostAssiduityAsync(new List<UnikpeopleApi.UnikpeopleAssiduityRecord> { record }));
            // Last() reads this test's record only because tests do not run in parallel.
            var kept = Stubs.Assiduity.Last();
            Assert.Equal("201", kept["num_funcionario"].ToString());
            Assert.Equal("FJ", kept["codigo"].ToString());
            // quantidade must arrive as a JSON number, not a string.
            Assert.Equal(8m, kept["quantidade"].GetValue<decimal>());
        }

        [Fact]
        public async Task UnikpeoplePostExtraHours()
        {
            Assert.Equal((true, "OK"), await Unikpeople().PostExtraHoursAsync(new List<UnikpeopleApi.UnikpeopleExtraHourRecord> { ExtraHour("18:00") }));
            var kept = Stubs.ExtraHours.Last();
            Assert.Equal("HE50", kept["tipo"].ToString());
            Assert.Equal("18:00", kept["hora_inicio"].ToString());
        }

        [Fact]
        public async Task UnikpeopleWithWrongPasswordFails()
        {
            var api = Unikpeople("wrong");

            Assert.False(await api.AuthenticateAsync());
            // The test expects a failed login to give this exact tuple instead of an exception.
            Assert.Equal((false, "Authentication failed"), await api.PostExtraHoursAsync(new List<UnikpeopleApi.UnikpeopleExtraHourRecord> { ExtraHour("18:00") }));
        }

        [Fact]
        public async Task UnikpeopleRefusedRecordGivesTheMessage()
        {
            // A count taken first, because other tests add to the same queue.
            int before = Stubs.ExtraHours.Count;

            // Record 1 (zero-based) has "6 pm", which fails HH:mm. The server checks every record
            // before keeping any, so the valid record 0 is not kept either.
            var result = await Unikpeople().PostExtraHoursAsync(new List<UnikpeopleApi.UnikpeopleExtraHourRecord> { ExtraHour("18:00"), ExtraHour("6 pm") });

            // The message is the status name, "BadRequest", followed by the server's text.
            Assert.Equal((false, "BadRequest: Record 1: hora_inicio is not HH:mm"), result);
            Assert.Equal(before, Stubs.ExtraHours.Count);
        }

        [Fact]
        public async Task UnikpeopleAuthenticatesAgainWhenTheTokenHasExpired()
        {
            var api = Unikpeople();
            Assert.True(await api.AuthenticateAsync());
            int tokens = Stubs.Tokens.Count;
            // 2.5 seconds outlasts the 2-second token lifetime, so the next API call is refused
            // with 401.
            await Task.Delay(2500);

            Assert.Equal((true, "OK"), await api.PostExtraHoursAsync(new List<UnikpeopleApi.UnikpeopleExtraHourRecord> { ExtraHour("19:00") }));
            // One more token proves the client logged in again; "19:00" tells this record apart
            // from the other tests' records.
            Assert.Equal(tokens + 1, Stubs.Tokens.Count);
            Assert.Equal("19:00", Stubs.ExtraHours.Last()["hora_inicio"].ToString());
        }
    }
}
