/*
 * Runs each job of the uMan and Unikpeople clients once, in a fixed sequence, against the server
 * at a base URL, and prints each result to the console. For uMan it checks the connection, lists
 * employees and posts two movements; for Unikpeople it checks the connection, lists employees,
 * then posts one assiduity record and one extra-hours record. Every call is awaited in turn and
 * none is wrapped in a try, so the first exception ends the run.
 */
using log4net;
using log4net.Config;
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading.Tasks;
using track.infrastructure.integration;
using track.infrastructure.logging;

namespace track.example
{
    /// <summary>
    /// Plays the calling program: runs each job of the two clients once against the stand-ins in
    /// stubs/, with the credentials of stubs/appsettings.json, and prints what comes back.
    /// </summary>
    public static class Program
    {
        public static async Task Main(string[] args)
        {
            string baseUrl = args.Length > 0 ? args[0].TrimEnd('/') : "http://127.0.0.1:5080";
            // Gives log4net's repository for AppLog's assembly a basic console setup, so the
            // clients' log lines appear next to the printed results.
            BasicConfigurator.Configure(LogManager.GetRepository(typeof(AppLog).Assembly));

            var uman = new uManWS($"{baseUrl}/uman/", "uman", "uman-pass");
            Console.WriteLine($"uMan TestConnection: {await uman.TestConnection()}");
            // Called with one argument, so the second parameter keeps its default; the tests pass
            // a day count there.
            foreach (var employee in await uman.GetEmployees("001"))
            {
                Console.WriteLine($"uMan employee: {employee.companyToken} {employee.employeeId} {employee.name}, admitted {employee.admissionDate:yyyy-MM-dd}");
            }
            // The two movements name different companies; the tests expect the client to post one
            // group per company.
            var movements = new List<uManWS.MovementUMan>
            {
                new uManWS.MovementUMan { Timestamp = DateTime.Now, TerminalId = "12", EmployeeCompany = "1", EmployeeId = "1" },
                new uManWS.MovementUMan { Timestamp = DateTime.Now, TerminalId = "12", EmployeeCompany = "2", EmployeeId = "3" }
            };
            Console.WriteLine($"uMan SendMovementsAsync: {await uman.SendMovementsAsync(movements)}");

            // Base64 of "client:secret", the form of an HTTP Basic credential, which the token
            // endpoint compares against its configured client id and secret.
            string authorizationCode = Convert.ToBase64String(Encoding.ASCII.GetBytes("track:track-secret"));
            var unikpeople = new UnikpeopleApi(null, $"{baseUrl}/unikpeople/auth/", $"{baseUrl}/unikpeople/api/", authorizationCode, "track-user", "track-pass");
            Console.WriteLine($"Unikpeople TestConnectionAsync: {await unikpeople.TestConnectionAsync()}");
            foreach (var employee in await unikpeople.GetEmployeesAsync("E01"))
            {
                Console.WriteLine($"Unikpeople employee: {employee.codigo_entidade} {employee.num_funcionario} {employee.nome}, admitted {employee.data_admissao}");
            }
            // Dates travel as yyyy-MM-dd strings, the only date form the Unikpeople endpoints
            // accept.
            string today = DateTime.Today.ToString("yyyy-MM-dd");
            var assiduity = new List<UnikpeopleApi.UnikpeopleAssiduityRecord>
            {
                new UnikpeopleApi.UnikpeopleAssiduityRecord { codigo_entidade = "E01", num_funcionario = "101", data_inicio = today, data_fim = today, hora_inicio = "09:00", hora_fim = "11:00", codigo = "FJ", quantidade = 2 }
            };
            Console.WriteLine($"Unikpeople PostAssiduityAsync: {await unikpeople.PostAssiduityAsync(assiduity)}");
            var extraHours = new List<UnikpeopleApi.UnikpeopleExtraHourRecord>
            {
                new UnikpeopleApi.UnikpeopleExtraHourRecord { codigo_entidade = "E01", num_funcionario = "102", data_inicio = today, hora_inicio = "18:00", hora_fim = "20:00", tipo = "HE50", quantidade = 2 }
            };
            Console.WriteLine($"Unikpeople PostExtraHoursAsync: {await unikpeople.PostExtraHoursAsync(extraHours)}");
        }
    }
}
