/*
 * Checks that the receipt endpoint answers with a failure JSON, and writes no output, when
 * configuration is missing or wrong or when a receipt cannot be converted. Each case starts its
 * own in-memory service from a settings dictionary built by Service.Settings, posts a body and
 * compares the exact error text.
 */
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Xunit;

namespace CashRegisterHelperCORE.Tests
{
    /// <summary>
    /// Shares the "Receipts" collection with ReceiptServiceTests, so xUnit runs the two classes one
    /// after another rather than in parallel.
    /// </summary>
    [Collection("Receipts")]
    public class ReceiptRuleTests
    {
        /// <summary>
        /// One sale whose numbers are JSON strings; VAT 9 is mapped to "2" in the default settings,
        /// so this receipt converts unless a test changes it.
        /// </summary>
        const string Sale = "{\"FiscalCommands\":[{\"Type\":\"Sale\",\"ItemName\":\"Bread\",\"Price\":\"4.5\",\"Quantity\":\"2\",\"VATValue\":\"9\"}]}";

        /// <summary>
        /// Each settings object gets a fresh temporary output path, so the folder's absence proves
        /// that the refused request wrote nothing.
        /// </summary>
        static async Task AssertRefused(Dictionary<string, string> settings, string body, string expectedError)
        {
            using var service = Service.Start(settings);
            Service.AssertFailure(expectedError, await Service.Post(service, body));
            Assert.False(Directory.Exists(settings["OutputSettings:OutputFolder"]));
        }

        [Fact]
        public async Task RefusesMissingSettings()
        {
            await AssertRefused(Service.Settings("FiscalNet"), "", "Empty request body");

            var settings = Service.Settings("FiscalNet");
            settings.Remove("VATMappings:19");
            settings.Remove("VATMappings:9");
            await AssertRefused(settings, Sale, "VATMappings not configured.");

            await AssertRefused(Service.Settings(null), Sale, "Driver value is missing from appsettings.json.");
            await AssertRefused(Service.Settings("Epson"), Sale, "Unknown driver: Epson");

            settings = Service.Settings("FiscalNet");
            settings["OutputSettings:FileName"] = "";
            await AssertRefused(settings, Sale, "OutputSettings.FileName not configured.");

            settings.Remove("OutputSettings:FileName");
            settings.Remove("OutputSettings:OutputFolder");
            // AssertRefused cannot be used here, because with OutputFolder removed, reading
            // settings["OutputSettings:OutputFolder"] would throw KeyNotFoundException.
            using var service = Service.Start(settings);
            Service.AssertFailure("OutputSettings not configured.", await Service.Post(service, Sale));
        }

        [Fact]
        public async Task RefusesBadReceipts()
        {
            var settings = Service.Settings("FiscalNet");
            using var service = Service.Start(settings);

            Assert.StartsWith("{\"isSuccess\":false,\"error\":\"Invalid JSON input: ", await Service.Post(service, "not json"));
            Service.AssertFailure("Invalid JSON", await Service.Post(service, "{\"Commands\":[]}"));
            Service.AssertFailure("Unknown command type: Refund", await Service.Post(service, "{\"FiscalCommands\":[{\"Type\":\"Refund\"}]}"));
            // The configured code is empty because the default settings hold no CashRegisterCode.
            Service.AssertFailure("Cash register code mismatch, configured code: , received code: B2",
                await Service.Post(service, Sale.Replace("\"Type\":\"Sale\"", "\"Type\":\"Sale\",\"CashRegisterCode\":\"B2\"")));
            Service.AssertFailure("VAT value not found in VATMappings: 5", await Service.Post(service, Sale.Replace("\"9\"", "\"5\"")));
            Service.AssertFailure("Invalid price format", await Service.Post(service, Sale.Replace("4.5", "four")));
            Assert.False(Directory.Exists(settings["OutputSettings:OutputFolder"]));

            // Under Fprwin, a non-numeric quantity is expected to report the same price-format
            // message.
            await AssertRefused(Service.Settings("Fprwin"), Sale.Replace("\"2\"", "\"two\""), "Invalid price format");
        }
    }
}
