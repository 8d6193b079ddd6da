/*
 * Hosts a minimal ASP.NET Core service that accepts receipt JSON over HTTP and writes it,
 * converted for the configured driver, to an output file. Settings bind from the configuration
 * root into CashRegisterConfig: Uri is read once at startup to choose the listening URLs, while
 * the endpoint reads the options on each request. A middleware applies an origin allow-list and
 * answers preflight requests before the endpoints run. POST /PrintReceipt reads and logs the body,
 * then either forwards it to another instance or validates the settings, converts, and writes the
 * file. Every outcome is a JSON object with isSuccess and error.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Options;
using System;
using System.IO;
using System.Net.Http;
using System.Text;
namespace CashRegisterHelperCORE
{
    class Program
    {

        static void Main(string[] args)
        {
            var builder = WebApplication.CreateBuilder(args);
            

            // Binds the whole configuration root, not a section. When nothing binds, Get returns
            // null and an empty config is used, so Uri is blank.
            var startupConfig = builder.Configuration.Get<CashRegisterConfig>() ?? new CashRegisterConfig();
            if (!string.IsNullOrWhiteSpace(startupConfig.Uri))
            {
                builder.WebHost.UseUrls(startupConfig.Uri);
            }

            // Registers IOptions<CashRegisterConfig> over the same root so the middleware and the
            // endpoint can inject the settings.
            builder.Services.Configure<CashRegisterConfig>(builder.Configuration);

            // Register required services
            builder.Services.AddSingleton<CashRegisterConverter>();
            // Provides the IHttpClientFactory used for forwarding.
            builder.Services.AddHttpClient();

            var app = builder.Build();
            
            // CORS header middleware
            app.Use(async (context, next) =>
            {
                // Browsers may call the service only from the origins listed in AllowedOrigins
                string origin = context.Request.Headers["Origin"];
                // Requests without an Origin header, typical of non-browser clients, skip the
                // allow-list but still receive the method and header lists.
                if (!string.IsNullOrEmpty(origin))
                {
                    var allowedOrigins = context.RequestServices.GetRequiredService<IOptions<CashRegisterConfig>>().Value.AllowedOrigins;
                    // Array.IndexOf compares strings exactly and case-sensitively, so an entry
                    // with a trailing slash does not match an origin without one.
                    if (allowedOrigins == null || Array.IndexOf(allowedOrigins, origin) < 0)
                    {
                        context.Response.StatusCode = StatusCodes.Status403Forbidden;
                        return;
                    }
                    // Echoes the matched origin, and Vary tells caches that the response depends
                    // on Origin.
                    context.Response.Headers["Access-Control-Allow-Origin"] = origin;
                    context.Response.Headers["Vary"] = "Origin";
                }
                context.Response.Headers["Access-Control-Allow-Methods"] = "GET,POST,OPTIONS";
                context.Response.Headers["Access-Control-Allow-Headers"] = "Accept, Origin, Content-Type";

                // Preflight requests to any path end here with 200 and never reach an endpoint.
                if (HttpMethods.IsOptions(context.Request.Method))
                {
                    context.Response.StatusCode = StatusCodes.Status200OK;
                    await context.Response.CompleteAsync();
                    return;
                }

                await next.Invoke();
            });

            // Lets a caller check that the service is up.
            app.MapGet("/", () => Results.Text("Service is running"));

            app.MapPost("/PrintReceipt", async (HttpRequest request,
                                               CashRegisterConverter converter,
                                               IOptions<CashRegisterConfig> options,
                                               IHttpClientFactory httpClientFactory) =>
            {
                var config = options.Value;

                // Read raw body
                string body;
                // The body is read as UTF-8 text so it can be logged, forwarded and parsed from
                // the same string.
                using (var reader = new StreamReader(request.Body, Encoding.UTF8))
                {
                    body = await reader.ReadToEndAsync();
                }

                if (string.IsNullOrWhiteSpace(body))
                    return Results.Json(new { isSuccess = false, error = "Empty request body" });

                // Log incoming JSON
                Infrastructure.LogToFile(body);

                // Forwarding logic
                if (!string.IsNullOrWhiteSpace(config.ForwardToIP))
                {
                    try
                    {
                        var client = httpClientFactory.CreateClient();
                        // A trailing slash is trimmed, so "base/" and "base" both yield
                        // "base/PrintReceipt".
                        var forwardUrl = config.ForwardToIP.TrimEnd('/') + "/PrintReceipt";

                        using var content = new StringContent(body, Encoding.UTF8, "application/json");
                        // Forwarding happens before any local VAT, driver or output checks, so the
                        // receiving instance applies its own configuration.
                        var response = await client.PostAsync(forwardUrl, content);

                        var responseContent = await response.Content.ReadAsStringAsync();

                        // On a success status, the remote JSON body is returned as-is; otherwise
                        // the remote body is discarded and a generic error is returned.
                        if (response.IsSuccessStatusCode)
                            return Results.Content(responseContent, "application/json");
                        else
                            return Results.Json(new { isSuccess = false, error = "Failed to forward request" });
                    }
                    catch (Exception ex)
                    {
                        // Network failures and timeouts from the forward are turned into a JSON
                        // error instead of an unhandled exception.
                        return Results.Json(new { isSuccess = false, error = "Error during forwarding: " + ex.Message });
                    }
                }

                // No forwarding, continue with actual conversion logic
                if (config.VATMappings == null || config.VATMappings.Count == 0)
                    return Results.Json(new { isSuccess = false, error = "VATMappings not configured." });

                // The driver is checked only after VATMappings, so a missing mapping is reported
                // first.
                var driver = config.Driver;
                if (string.IsNullOrWhiteSpace(driver))
                    return Results.Json(new { isSuccess = false, error = "Driver value is missing from appsettings.json." });

                // A null code becomes empty, so the converters accept only Sales without a
                // CashRegisterCode.
                string cashRegisterCode = config.CashRegisterCode ?? string.Empty;
                bool success = false;
                string result, errMsg;

                // Driver names must match exactly, including case.
                switch (driver)
                {
                    case "FiscalNet":
                        success = converter.ConvertJsonToFiscalNetFormat(body, config.VATMappings, cashRegisterCode, out result, out errMsg);
                        break;
                    case "FiscalWire":
                        success = converter.ConvertJsonToFiscalWireFormat(body, config.VATMappings, cashRegisterCode, out result, out errMsg);
                        break;
                    case "Fprwin":
                        success = converter.ConvertJsonToFprwinFormat(body, config.VATMappings, cashRegisterCode, out result, out errMsg);
                        break;
                    case "ZFPLabServer":
                        success = converter.ConvertJsonToZFPLabServerFormat(body, config.VATMappings, cashRegisterCode, out result, out errMsg);
                        break;
                    default:
                        return Results.Json(new { isSuccess = false, error = "Unknown driver: " + driver });
                }

                if (!success)
                {
                    // Converters always set errMsg on failure, but a blank message is still given
                    // a generic fallback.
                    if (string.IsNullOrWhiteSpace(errMsg))
                        errMsg = "Conversion failed.";
                    return Results.Json(new { isSuccess = false, error = errMsg });
                }

                // Output settings are checked only after a successful conversion, so conversion
                // errors are reported ahead of configuration gaps.
                if (config.OutputSettings == null)
                    return Results.Json(new { isSuccess = false, error = "OutputSettings not configured." });

                if (string.IsNullOrWhiteSpace(config.OutputSettings.FileName))
                    return Results.Json(new { isSuccess = false, error = "OutputSettings.FileName not configured." });

                string folder = string.IsNullOrWhiteSpace(config.OutputSettings.OutputFolder)
                                ? Directory.GetCurrentDirectory()
                                : config.OutputSettings.OutputFolder;
                string fileName = config.OutputSettings.FileName;
                if (config.OutputSettings.UseUniqueFileName)
                {
                    string name = Path.GetFileNameWithoutExtension(fileName);
                    string ext = Path.GetExtension(fileName);
                    // The file "receipt.txt" becomes "receipt_" followed by a UTC timestamp with
                    // seven fractional-second digits, then ".txt".
                    fileName = $"{name}_{DateTime.UtcNow:yyyyMMddHHmmssfffffff}{ext}";
                }

                try
                {
                    // CreateDirectory does nothing when the folder already exists and creates any
                    // missing parent folders.
                    Directory.CreateDirectory(folder);
                    string fullPath = Path.Combine(folder, fileName);
                    // Without UseUniqueFileName, each request overwrites the previous output file.
                    File.WriteAllText(fullPath, result);
                    Infrastructure.LogToFile("Output written to " + fullPath);
                    if (errMsg == null)
                        errMsg = string.Empty;
                    return Results.Json(new { isSuccess = true, error = errMsg });
                }
                catch (Exception ioEx)
                {
                    // Any failure creating the folder or writing the file is returned as a JSON
                    // error.
                    errMsg = "Error writing to file: " + ioEx.Message;
                    return Results.Json(new { isSuccess = false, error = errMsg });
                }
            });

            // Blocks until the host shuts down.
            app.Run();
        }
    }
}
