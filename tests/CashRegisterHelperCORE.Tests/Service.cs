/*
 * Helpers shared by both test classes. Settings builds a minimal configuration, Start hosts the
 * service in memory with only that configuration, Post sends a body to /PrintReceipt and returns
 * the raw answer, and AssertFailure checks a failure answer.
 */
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.Configuration;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using Xunit;

namespace CashRegisterHelperCORE.Tests
{
    // Starts the service through Program.Main with the settings a test gives in place of appsettings.json.
    static class Service
    {
        /// <summary>
        /// Tests compare this exact success body as a string, so property order and casing matter.
        /// </summary>
        public const string Success = "{\"isSuccess\":true,\"error\":\"\"}";

        /// <summary>
        /// A null driver is stored as a null value, which the missing-driver test relies on; the
        /// GUID folder is new for each call and is not created here.
        /// </summary>
        public static Dictionary<string, string> Settings(string driver)
        {
            return new Dictionary<string, string>
            {
                ["Driver"] = driver,
                ["VATMappings:19"] = "1",
                ["VATMappings:9"] = "2",
                ["OutputSettings:OutputFolder"] = Path.Combine(Path.GetTempPath(), "receipts_" + Guid.NewGuid().ToString("N")),
                ["OutputSettings:FileName"] = "receipt.txt",
            };
        }

        public static WebApplicationFactory<CashRegisterConverter> Start(Dictionary<string, string> settings, Action<IWebHostBuilder> configure = null)
        {
            return new WebApplicationFactory<CashRegisterConverter>().WithWebHostBuilder(builder =>
            {
                builder.ConfigureAppConfiguration((context, config) =>
                {
                    // Clearing the sources drops every configuration source added before, so only
                    // the given dictionary is seen.
                    config.Sources.Clear();
                    config.AddInMemoryCollection(settings);
                });
                // Runs after the configuration hook, letting a caller replace services such as the
                // HttpClient handler.
                configure?.Invoke(builder);
            });
        }

        public static async Task<string> Post(WebApplicationFactory<CashRegisterConverter> service, string body)
        {
            // Every call makes a new client, and the body is returned whatever the status code.
            var response = await service.CreateClient().PostAsync("/PrintReceipt", new StringContent(body));
            return await response.Content.ReadAsStringAsync();
        }

        public static void AssertFailure(string expectedError, string answer)
        {
            var json = JObject.Parse(answer);
            Assert.False((bool)json["isSuccess"]);
            // The error must match exactly, not merely contain the expected text.
            Assert.Equal(expectedError, (string)json["error"]);
        }
    }
}
