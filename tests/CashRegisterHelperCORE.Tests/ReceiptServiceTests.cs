/*
 * Posts a fixed mixed receipt to in-memory instances of the service and compares the written file,
 * character for character, for each of four drivers. Further tests cover the status page and CORS
 * rules, forwarding to a second instance, unique file names and the daily log. Convert is the
 * common path: fresh settings, one successful post, then a read of receipt.txt from that settings
 * object's output folder.
 */
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.AspNetCore.TestHost;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using Xunit;

namespace CashRegisterHelperCORE.Tests
{
    /// <summary>
    /// Same collection as ReceiptRuleTests, so the two classes never run in parallel.
    /// </summary>
    [Collection("Receipts")]
    public class ReceiptServiceTests
    {
        // Two sales (the first with its price and quantity as JSON strings), a free text, a fiscal code,
        // one payment for each method given, and a ReportX.
        static string Receipt(params int[] methods)
        {
            // The first item name carries &, <, > and a newline to show how each driver escapes or
            // replaces them; every payment uses the same amount, 16.99.
            return "{\"FiscalCommands\":["
                + "{\"Type\":\"Sale\",\"ItemName\":\"Bread & <jam>\\nfresh\",\"Price\":\"4.5\",\"Quantity\":\"2\",\"Unit\":\"buc\",\"VATValue\":\"9\",\"ItemGroup\":\"1\"},"
                + "{\"Type\":\"Sale\",\"ItemName\":\"Organic whole milk 3.5% fat\",\"Price\":7.99,\"Quantity\":1.5,\"Unit\":\"l\",\"VATValue\":\"19\",\"ItemGroup\":\"2\"},"
                + "{\"Type\":\"FreeText\",\"Text\":\"Thank you\"},"
                + "{\"Type\":\"FiscalCode\",\"Code\":\"RO123\"},"
                + string.Concat(methods.Select(method => "{\"Type\":\"Payment\",\"Method\":" + method + ",\"Amount\":16.99},"))
                + "{\"Type\":\"ReportX\"}]}";
        }

        /// <summary>
        /// Asserts success before reading the file, so a refused conversion fails here rather than
        /// with a missing-file error.
        /// </summary>
        static async Task<string> Convert(string driver, string body)
        {
            var settings = Service.Settings(driver);
            using var service = Service.Start(settings);
            Assert.Equal(Service.Success, await Service.Post(service, body));
            return File.ReadAllText(Path.Combine(settings["OutputSettings:OutputFolder"], "receipt.txt"));
        }

        [Fact]
        public async Task AnswersStatusAndCorsPreflightForAllowedOriginsOnly()
        {
            var settings = Service.Settings("FiscalNet");
            // "AllowedOrigins:0" is the configuration key for the first element of an
            // AllowedOrigins array.
            settings["AllowedOrigins:0"] = "http://shop.example";
            using var service = Service.Start(settings);
            var client = service.CreateClient();

            // The GET carries no Origin header, so no Allow-Origin header is expected on it, while
            // Allow-Methods and Allow-Headers still are.
            var status = await client.GetAsync("/");
            var preflight = new HttpRequestMessage(HttpMethod.Options, "/PrintReceipt");
            preflight.Headers.Add("Origin", "http://shop.example");
            var allowed = await client.SendAsync(preflight);
            var post = new HttpRequestMessage(HttpMethod.Post, "/PrintReceipt") { Content = new StringContent(Receipt(1)) };
            post.Headers.Add("Origin", "http://other.example");
            // A POST from an origin outside the list is expected to get 403 and, as the folder
            // check below shows, to write no file.
            var refused = await client.SendAsync(post);

            Assert.Equal("Service is running", await status.Content.ReadAsStringAsync());
            Assert.False(status.Headers.Contains("Access-Control-Allow-Origin"));
            Assert.Equal(HttpStatusCode.OK, allowed.StatusCode);
            Assert.Equal("", await allowed.Content.ReadAsStringAsync());
            Assert.Equal("http://shop.example", allowed.Headers.GetValues("Access-Control-Allow-Origin").Single());
            Assert.Equal(HttpStatusCode.Forbidden, refused.StatusCode);
            Assert.False(Directory.Exists(settings["OutputSettings:OutputFolder"]));
            foreach (var response in new[] { status, allowed })
            {
                Assert.Equal("GET,POST,OPTIONS", response.Headers.GetValues("Access-Control-Allow-Methods").Single());
                Assert.Equal("Accept, Origin, Content-Type", response.Headers.GetValues("Access-Control-Allow-Headers").Single());
            }
        }

        [Fact]
        public async Task WritesFiscalNetFile()
        {
            // FiscalNet scales to integers: price 4.5 becomes 450 and 7.99 becomes 799
            // (hundredths), quantity 2 becomes 2000 and 1.5 becomes 1500 (thousandths), and
            // payment 16.99 becomes 1699. VAT 9 and 19 become classes 2 and 1 through VATMappings,
            // and the newline in the name becomes a space.
            Assert.Equal(
                "S^Bread & <jam> fresh^450^2000^buc^2^1\n" +
                "S^Organic whole milk 3.5% fat^799^1500^l^1^2\n" +
                "TL^Thank you\n" +
                "CF^RO123\n" +
                "P^1^1699\n" +
                "X^\n",
                await Convert("FiscalNet", Receipt(1)));
        }

        [Fact]
        public async Task WritesFiscalWireFile()
        {
            // FiscalWire keeps the decimal values as given, except that the numeric quantity 1.5
            // is written as 1.500 while the string quantity "2" stays 2.
            Assert.Equal(
                "S,1,______,_,__;Bread & <jam> fresh;4.5;2;1;1;2;0;0;\n" +
                "S,1,______,_,__;Organic whole milk 3.5% fat;7.99;1.500;2;1;1;0;0;\n" +
                "P,1,______,_,__;Thank you;;;;\n" +
                "K,1,______,_,__;RO123;\n" +
                "T,1,______,_,__;1;16.99;;;;\n" +
                "X,1,______,_,__;;;;;;;\n",
                await Convert("FiscalWire", Receipt(1)));
        }

        [Fact]
        public async Task WritesFprwinFile()
        {
            // Fprwin upper-cases item names and fits them to 24 characters, padding "BREAD & <JAM>
            // FRESH" with dots and cutting the milk name short; payment methods 1, 2 and 6 come
            // out as CASH, CARD and VOUCHE.
            Assert.Equal(
                "*BREAD & <JAM> FRESH.....000004502000002000210\n" +
                "*ORGANIC WHOLE MILK 3.5% 000007992000001500120\n" +
                "KARAT\n" +
                ";text liber\n" +
                "PThank you;\n" +
                "PCUI: RO123;\n" +
                "T0000010000  CASH\nEND KARAT\n" +
                "RQ1CARD      000016992\nT0000010000  CARD\nEND KARAT\n" +
                "RQ3VOUCHE    000016992\nT0000010000VOUCHE\nEND KARAT\n",
                await Convert("Fprwin", Receipt(1, 2, 6)));
        }

        [Fact]
        public async Task WritesZFPLabServerFile()
        {
            // ZFPLabServer output is XML for sales and payments: &, < and > in the name are
            // escaped while the newline stays, prices get two decimals, and payment methods 0, 1
            // and 3 become CashPayCloseReceipt, PayExactSum_V2 followed by CloseReceipt, and
            // CancelReceipt. The fiscal code line passes through as CF^RO123.
            Assert.Equal(
                "<Command Name=\"SellPLUwithSpecifiedVAT\">\r\n  <Args>\r\n    <Arg Name=\"NamePLU\" Value=\"Bread &amp; &lt;jam&gt;\nfresh\" />\r\n\t<Arg Name=\"Quantity\" Value=\"2\" />\r\n" +
                "    <Arg Name=\"OptionVATClass\" Value=\"2\"/>\r\n    <Arg Name=\"Price\" Value=\"4.50\" />\r\n  </Args>\r\n</Command>\n" +
                "<Command Name=\"SellPLUwithSpecifiedVAT\">\r\n  <Args>\r\n    <Arg Name=\"NamePLU\" Value=\"Organic whole milk 3.5% fat\" />\r\n\t<Arg Name=\"Quantity\" Value=\"1.5\" />\r\n" +
                "    <Arg Name=\"OptionVATClass\" Value=\"1\"/>\r\n    <Arg Name=\"Price\" Value=\"7.99\" />\r\n  </Args>\r\n</Command>\n" +
                "<Command Name=\"OpenReceipt\">\r\n  <Args>\r\n    <Arg Name=\"OperNum\" Value=\"1\" />\r\n    <Arg Name=\"OperPass\" Value=\"0\" />\r\n" +
                "    <Arg Name=\"OptionReceipType\" Value=\"0\" Compulsory=\"false\"/>\r\n  </Args>\r\n</Command>\n" +
                "CF^RO123\n" +
                "<Command Name=\"CashPayCloseReceipt\" />\n" +
                "<Command Name=\"PayExactSum_V2\">\r\n  <Args>\r\n    <Arg Name=\"OptionPaymentTypeV2\" Value=\"1\" />\r\n   </Args>\r\n</Command>\r\n<Command Name=\"CloseReceipt\" />\n" +
                "<Command Name=\"CancelReceipt\" />\n" +
                "<Command Name=\"PrintDailyReport\">\r\n  <Arg Name=\"OptionZeroing\" Value=\"X\" />\r\n </Command>\n",
                await Convert("ZFPLabServer", Receipt(0, 1, 3)));
        }

        [Fact]
        public async Task ForwardsRequestToAnotherInstance()
        {
            // The downstream instance converts with FiscalNet while the forwarding one is set to
            // Fprwin, so a FiscalNet-shaped file in the downstream folder shows that the receipt
            // was converted there.
            var downstreamSettings = Service.Settings("FiscalNet");
            using var downstream = Service.Start(downstreamSettings);
            var settings = Service.Settings("Fprwin");
            // Mutates the shared settings dictionary, so each call replaces ForwardToIP for the
            // next instance. The default-named HttpClient is given the downstream test server's
            // handler, so its requests are served in memory.
            WebApplicationFactory<CashRegisterConverter> ForwardingTo(string url)
            {
                settings["ForwardToIP"] = url;
                return Service.Start(settings, builder => builder.ConfigureServices(services =>
                    services.AddHttpClient(Options.DefaultName).ConfigurePrimaryHttpMessageHandler(() => downstream.Server.CreateHandler())));
            }

            using (var service = ForwardingTo("http://downstream/"))
            {
                Assert.Equal(Service.Success, await Service.Post(service, Receipt(1)));
                Assert.StartsWith("S^Bread & <jam> fresh^450^", File.ReadAllText(Path.Combine(downstreamSettings["OutputSettings:OutputFolder"], "receipt.txt")));
            }
            // Forwarding to a path that the downstream service is expected not to serve must come
            // back as this failure.
            using (var service = ForwardingTo("http://downstream/missing"))
            {
                Service.AssertFailure("Failed to forward request", await Service.Post(service, Receipt(1)));
            }
            // Without the handler override, this request uses real networking, and port 1 on
            // loopback is expected to refuse the connection. The exception text after the prefix
            // varies, hence StartsWith.
            settings["ForwardToIP"] = "http://127.0.0.1:1";
            using (var service = Service.Start(settings))
            {
                Assert.StartsWith("{\"isSuccess\":false,\"error\":\"Error during forwarding: ", await Service.Post(service, Receipt(1)));
            }
            // The forwarding instances never write locally, so their own output folder must not
            // exist.
            Assert.False(Directory.Exists(settings["OutputSettings:OutputFolder"]));
        }

        [Fact]
        public async Task WritesUniqueFileIntoNewFolderAndLogsRequest()
        {
            var settings = Service.Settings("FiscalNet");
            // With UseUniqueFileName, each post is expected to write receipt_ plus 21 digits, so
            // two identical posts leave two files.
            settings["OutputSettings:UseUniqueFileName"] = "true";
            using var service = Service.Start(settings);
            string body = Receipt(1);

            Assert.Equal(Service.Success, await Service.Post(service, body));
            Assert.Equal(Service.Success, await Service.Post(service, body));

            string[] files = Directory.GetFiles(settings["OutputSettings:OutputFolder"]);
            Assert.Equal(2, files.Length);
            // Max compares names as strings; with digit runs of equal length, that picks the
            // greater number, which the log line below must name.
            string written = files.Max();
            Assert.Matches(@"^receipt_\d{21}\.txt$", Path.GetFileName(written));
            // The log file is read from the current directory under today's local date and must
            // hold the raw body and the written path, each followed by Environment.NewLine.
            string log = File.ReadAllText("CashRegister_" + DateTime.Now.ToString("yyyyMMdd") + ".txt");
            Assert.Contains(body + Environment.NewLine, log);
            Assert.Contains("Output written to " + written + Environment.NewLine, log);
        }
    }
}
