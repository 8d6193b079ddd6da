/*
 * Converts a JSON document whose "FiscalCommands" array holds typed commands (Sale, FreeText,
 * Payment, FiscalCode, ReportX, ReportZ) into a text payload in one of four fiscal printer
 * formats: caret-separated lines, semicolon-separated records with a fixed prefix, fixed-width
 * records inside KARAT blocks, or XML Command elements. Each converter parses the input, walks the
 * commands in order and appends one or more lines per command to a StringBuilder. It stops at the
 * first rejected command, returning false with errMsg set and result still empty. All four apply
 * the same Sale checks: cash register code comparison, VAT lookup through the mapping dictionary,
 * and price parsing. The SingleLine helpers replace CR and LF with spaces so that a field value
 * cannot split a record across lines.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Security;
using System.Text;

namespace CashRegisterHelperCORE
{
    /// <summary>
    /// Settings bound from application configuration; Program reads Uri once at startup and the
    /// other members on each request.
    /// </summary>
    public class CashRegisterConfig
    {
        /// <summary>
        /// Listening URLs passed to UseUrls; when blank, the host keeps its default URLs.
        /// </summary>
        public string Uri { get; set; }
        /// <summary>
        /// Selects the converter by exact name: FiscalNet, FiscalWire, Fprwin or ZFPLabServer.
        /// </summary>
        public string Driver { get; set; }
        /// <summary>
        /// Maps each Sale's VATValue text to the printer's VAT code; a key whose value is the
        /// literal "unknown" is rejected exactly like a missing key.
        /// </summary>
        public Dictionary<string, string> VATMappings { get; set; }
        public OutputSettings OutputSettings { get; set; }
        /// <summary>
        /// Every Sale must carry this same code; when it is null or empty, only Sales without a
        /// code are accepted.
        /// </summary>
        public string CashRegisterCode { get; set; }

        /// <summary>
        /// When set, requests are posted to this base plus "/PrintReceipt" instead of being
        /// converted locally.
        /// </summary>
        public string ForwardToIP { get; set; }
        /// <summary>
        /// Exact origin strings the middleware lets through; when null, every request that carries
        /// an Origin header gets 403.
        /// </summary>
        public string[] AllowedOrigins { get; set; }
        }

    /// <summary>
    /// Where the converted payload is written; FileName is required, and a blank OutputFolder falls
    /// back to the current directory.
    /// </summary>
    public class OutputSettings
    {
        public string OutputFolder { get; set; }
        public string FileName { get; set; }
        /// <summary>
        /// When true, a UTC timestamp is inserted before the extension so each request gets its own
        /// file instead of overwriting the previous one.
        /// </summary>
        public bool UseUniqueFileName { get; set; }
    }

    public class CashRegisterConverter
    {
        /// <summary>
        /// Produces one caret-separated line per command, with money in hundredths and quantity in
        /// thousandths as integers. For Price 12.34 and Quantity 1.5 this gives
        /// "S^name^1234^1500^unit^vat^group".
        /// </summary>
        public bool ConvertJsonToFiscalNetFormat(string jsonInput, Dictionary<string, string> vatMappings, string cashRegisterCode, out string result, out string errMsg)
        {
            result = string.Empty;
            errMsg = string.Empty;
            StringBuilder output = new StringBuilder();

            try
            {
                JObject json = JObject.Parse(jsonInput);
                JToken fiscalCommands = json["FiscalCommands"];

                if (fiscalCommands == null)
                {
                    errMsg = "Invalid JSON";
                    return false;
                }

                foreach (var command in fiscalCommands)
                {
                    // A missing Type becomes an empty string, which falls through to the default
                    // branch and fails with "Unknown command type: ".
                    string type = command["Type"]?.ToString() ?? "";

                    switch (type)
                    {
                        case "Sale":
                            var sale = command;
                            string receivedCashRegisterCode = sale["CashRegisterCode"]?.ToString() ?? "";
                            // The comparison runs unless both codes are empty. With "A1"
                            // configured, a Sale without a code fails because "" differs from
                            // "A1".
                            if (!string.IsNullOrEmpty(receivedCashRegisterCode) || !string.IsNullOrEmpty(cashRegisterCode))
                            {
                                if (receivedCashRegisterCode != cashRegisterCode)
                                {
                                    errMsg = "Cash register code mismatch, configured code: " + cashRegisterCode + ", received code: " + receivedCashRegisterCode;
                                    return false;
                                }
                            }

                            string vatValue = sale["VATValue"]?.ToString() ?? "";
                            // A missing VATValue is looked up as the empty-string key.
                            string vat = vatMappings.ContainsKey(vatValue) ? vatMappings[vatValue] : "unknown";
                            if (vat == "unknown")
                            {
                                errMsg = "VAT value not found in VATMappings: " + vatValue;
                                return false;
                            }

                            // decimal.TryParse without a format provider uses the current culture,
                            // so whether "12.50" or "12,50" parses depends on the machine's
                            // settings.
                            if (!decimal.TryParse(sale["Price"].ToString(), out decimal priceDecimal))
                            {
                                errMsg = "Invalid price format";
                                return false;
                            }
                            if (!decimal.TryParse(sale["Quantity"]?.ToString(), out decimal quantityDecimal))
                            {
                                errMsg = "Invalid quantity format";
                                return false;
                            }
                            // The cast truncates toward zero, so 9.999 becomes 999.9 and then 999
                            // hundredths.
                            long priceBani = (long)(priceDecimal * 100);
                            long quantityThousandths = (long)(quantityDecimal * 1000);
                            // Missing ItemName, Unit or ItemGroup tokens come back null from
                            // SingleLine and render as empty fields, leaving the caret positions
                            // intact.
                            output.AppendLine($"S^{SingleLine(sale["ItemName"])}^{priceBani}^{quantityThousandths}^{SingleLine(sale["Unit"])}^{vat}^{SingleLine(sale["ItemGroup"])}");
                            break;

                        case "FreeText":
                            output.AppendLine($"TL^{SingleLine(command["Text"])}");
                            break;

                        case "Payment":
                            if (!decimal.TryParse(command["Amount"].ToString(), out decimal paymentAmountDecimal))
                            {
                                errMsg = "Invalid price format";
                                return false;
                            }
                            // Amount 12.5 becomes 1250; like the price, any fraction below a
                            // hundredth is dropped.
                            long paymentAmountBani = (long)(paymentAmountDecimal * 100);
                            output.AppendLine($"P^{SingleLine(command["Method"])}^{paymentAmountBani}");
                            break;

                        case "FiscalCode":
                            output.AppendLine($"CF^{SingleLine(command["Code"])}");
                            break;

                        case "ReportX":
                            // Reports carry no fields, only the command letter and a trailing
                            // separator.
                            output.AppendLine("X^");
                            break;

                        case "ReportZ":
                            output.AppendLine("Z^");
                            break;


                        default:
                            // The lines already built are discarded, because result is assigned
                            // only after every command succeeds.
                            errMsg = "Unknown command type: " + type;
                            return false;
                    }
                }

                result = output.ToString();
                return true;
            }
            catch (JsonReaderException e)
            {
                // Only JSON syntax errors are caught here; other exceptions reach the caller.
                errMsg = "Invalid JSON input: " + e.Message;
                return false;
            }
        }


        /// <summary>
        /// Produces semicolon-separated records, each starting with a command letter and the fixed
        /// prefix ",1,______,_,__". Price and quantity are written from the JSON tokens themselves,
        /// not from the parsed decimals.
        /// </summary>
        public bool ConvertJsonToFiscalWireFormat(string jsonInput, Dictionary<string, string> vatMappings, string cashRegisterCode, out string result, out string errMsg)
        {
            result = string.Empty;
            errMsg = string.Empty;
            StringBuilder output = new StringBuilder();

            try
            {
                JObject json = JObject.Parse(jsonInput);
                JToken fiscalCommands = json["FiscalCommands"];

                if (fiscalCommands == null)
                {
                    errMsg = "Invalid JSON";
                    return false;
                }

                foreach (var command in fiscalCommands)
                {
                    string type = command["Type"]?.ToString() ?? "";

                    switch (type)
                    {
                        case "Sale":
                            var sale = command;
                            string receivedCashRegisterCode = sale["CashRegisterCode"]?.ToString() ?? "";
                            if (!string.IsNullOrEmpty(receivedCashRegisterCode) || !string.IsNullOrEmpty(cashRegisterCode))
                            {
                                if (receivedCashRegisterCode != cashRegisterCode)
                                {
                                    errMsg = "Cash register code mismatch, configured code: " + cashRegisterCode + ", received code: " + receivedCashRegisterCode;
                                    return false;
                                }
                            }

                            string vatValue = sale["VATValue"]?.ToString() ?? "";
                            string vat = vatMappings.ContainsKey(vatValue) ? vatMappings[vatValue] : "unknown";
                            if (vat == "unknown")
                            {
                                errMsg = "VAT value not found in VATMappings: " + vatValue;
                                return false;
                            }

                            // The parsed price only gates acceptance; the written price comes from
                            // the token formatted with "F2".
                            if (!decimal.TryParse(sale["Price"].ToString(), out decimal priceDecimal))
                            {
                                errMsg = "Invalid price format";
                                return false;
                            }

                            // Semicolons in ItemName become spaces because semicolon is the field
                            // separator. The "F2"/"F3" formats apply only to numeric tokens: JSON
                            // 12.5 is written as "12.50", while the string "12.5" is written
                            // unchanged. Quantity is written as received.
                            output.AppendLine($"S,1,______,_,__;{SingleLine(sale["ItemName"])?.Replace(";", " ")};{SingleLine(sale["Price"], "F2")};{SingleLine(sale["Quantity"], "F3")};{SingleLine(sale["ItemGroup"])};1;{vat};0;0;");
                            break;

                        case "FreeText":
                            // FreeText uses record type P with the text in the first field and the
                            // remaining fields empty.
                            output.AppendLine($"P,1,______,_,__;{SingleLine(command["Text"])?.Replace(";", " ")};;;;");
                            break;

                        case "Payment":
                            if (!decimal.TryParse(command["Amount"].ToString(), out decimal paymentAmountDecimal))
                            {
                                errMsg = "Invalid price format";
                                return false;
                            }
                            // As in Sale, the amount is validated as a decimal but written from
                            // the token with "F2", for example 25 as "25.00".
                            output.AppendLine($"T,1,______,_,__;{SingleLine(command["Method"])};{SingleLine(command["Amount"], "F2")};;;;");
                            break;

                        case "FiscalCode":
                            output.AppendLine($"K,1,______,_,__;{SingleLine(command["Code"])};");
                            break;

                        case "ReportX":
                            output.AppendLine("X,1,______,_,__;;;;;;;");
                            break;

                        case "ReportZ":
                            output.AppendLine("Z,1,______,_,__;;;;;;;");
                            break;

                        default:
                            errMsg = "Unknown command type: " + type;
                            return false;
                    }
                }

                result = output.ToString();
                return true;
            }
            catch (JsonReaderException e)
            {
                errMsg = "Invalid JSON input: " + e.Message;
                return false;
            }
        }


        /// <summary>
        /// Produces fixed-width records: a Sale line starts with "*", FreeText opens a KARAT block,
        /// and Payment writes the payment line and "END KARAT". Block pairing depends on the order
        /// of commands in the input.
        /// </summary>
        public bool ConvertJsonToFprwinFormat(string jsonInput, Dictionary<string, string> vatMappings, string cashRegisterCode, out string result, out string errMsg)
        {
            result = string.Empty;
            errMsg = string.Empty;
            StringBuilder output = new StringBuilder();

            try
            {
                JObject json = JObject.Parse(jsonInput);
                JToken fiscalCommands = json["FiscalCommands"];

                if (fiscalCommands == null)
                {
                    errMsg = "Invalid JSON";
                    return false;
                }

                foreach (var command in fiscalCommands)
                {
                    string type = command["Type"]?.ToString() ?? "";

                    switch (type)
                    {
                        case "Sale":
                            var sale = command;
                            string receivedCashRegisterCode = sale["CashRegisterCode"]?.ToString() ?? "";
                            if (!string.IsNullOrEmpty(receivedCashRegisterCode) || !string.IsNullOrEmpty(cashRegisterCode))
                            {
                                if (receivedCashRegisterCode != cashRegisterCode)
                                {
                                    errMsg = "Cash register code mismatch, configured code: " + cashRegisterCode + ", received code: " + receivedCashRegisterCode;
                                    return false;
                                }
                            }

                            string vatValue = sale["VATValue"]?.ToString() ?? "";
                            string vat = vatMappings.ContainsKey(vatValue) ? vatMappings[vatValue] : "unknown";
                            if (vat == "unknown")
                            {
                                errMsg = "VAT value not found in VATMappings: " + vatValue;
                                return false;
                            }

                            if (!decimal.TryParse(sale["Price"].ToString(), out decimal priceDecimal))
                            {
                                errMsg = "Invalid price format";
                                return false;
                            }

                            if (!decimal.TryParse(sale["Quantity"].ToString(), out decimal quantityDecimal))
                            {
                                errMsg = "Invalid price format";
                                return false;
                            }

                            // Price 12.34 becomes 1234 and quantity 1 becomes 1000. Both are
                            // truncated toward zero.
                            long priceBani = (long)(priceDecimal * 100);
                            long quantityThousandths = (long)(quantityDecimal * 1000);
                            string itemName = SingleLine(((string)sale["ItemName"]).ToUpper());
                            // The name is cut or padded to exactly 24 characters with dots, so
                            // "Apa" becomes "APA" followed by 21 dots. Upper-casing uses the
                            // current culture.
                            string formattedItemName = (itemName.Length > 24 ? itemName.Substring(0, 24) : itemName).PadRight(24, '.');  // Truncate and pad
                            // D8 and D9 set minimum widths: 1234 becomes "00001234" and 1000
                            // becomes "000001000". Values with more digits than that are written
                            // at full length.
                            string formattedPrice = priceBani.ToString("D8");
                            string formattedQuantity = quantityThousandths.ToString("D9");


                            // The record is "*", the 24-character name, the 8-digit price, a
                            // literal "2", the 9-digit quantity, then the VAT code, the group and
                            // a trailing "0".
                            output.AppendLine($"*{formattedItemName}{formattedPrice}2{formattedQuantity}{vat}{SingleLine(sale["ItemGroup"])}0");
                            break;

                        case "FreeText":
                            output.AppendLine("KARAT");
                            output.AppendLine(";text liber");
                            // Only one free-text line is written per block, prefixed by P and
                            // terminated by ";".
                            output.AppendLine($"P{SingleLine(command["Text"])};");
                            break;

                        case "Payment":
                            if (!decimal.TryParse(command["Amount"].ToString(), out decimal paymentAmountDecimal))
                            {
                                errMsg = "Invalid price format";
                                return false;
                            }
                            long paymentAmountBani = (long)(paymentAmountDecimal * 100);
                            string formattedPaymentAmount = paymentAmountBani.ToString("D8");
                            // Method "1" maps to a cash line. "2" and "6" map to a request line
                            // carrying the 8-digit amount plus "2", followed by a separate payment
                            // line. Any other value is written unchanged. For 25.00 by card, the
                            // first line is "RQ1CARD      000025002".
                            String methodParam = SingleLine(command["Method"].ToString());
                            if (methodParam == "1")
                            {
                               methodParam = "T0000010000  CASH";
                            }
                            if (methodParam == "2")
                            {
                                methodParam = "RQ1CARD      "+ formattedPaymentAmount + "2" + "\nT0000010000  CARD";
                            }
                             if (methodParam == "6")
                             {
                                 methodParam = "RQ3VOUCHE    "+ formattedPaymentAmount + "2" + "\nT0000010000VOUCHE";
                             }
                            output.AppendLine(methodParam);
                            // Closes the KARAT block opened by a preceding FreeText.
                            output.AppendLine("END KARAT");
                            break;

                        case "FiscalCode":
                            output.AppendLine($"PCUI: {SingleLine(command["Code"])};");
                            break;

                        case "ReportX":
                            // Reports are accepted but produce no output in this format.
                            break;

                        case "ReportZ":
                            break;

                        default:
                            errMsg = "Unknown command type: " + type;
                            return false;
                    }
                }

                result = output.ToString();
                return true;
            }
            catch (JsonReaderException e)
            {
                errMsg = "Invalid JSON input: " + e.Message;
                return false;
            }
        }

        /// <summary>
        /// Produces XML Command elements, one or more per command, escaping free values with
        /// SecurityElement.Escape, which replaces &lt;, &gt;, &amp;, quote and apostrophe.
        /// </summary>
        public bool ConvertJsonToZFPLabServerFormat(string jsonInput, Dictionary<string, string> vatMappings, string cashRegisterCode, out string result, out string errMsg)
        {
            result = string.Empty;
            errMsg = string.Empty;
            StringBuilder output = new StringBuilder();

            try
            {
                JObject json = JObject.Parse(jsonInput);
                JToken fiscalCommands = json["FiscalCommands"];

                if (fiscalCommands == null)
                {
                    errMsg = "Invalid JSON";
                    return false;
                }

                foreach (var command in fiscalCommands)
                {
                    string type = command["Type"]?.ToString() ?? "";

                    switch (type)
                    {
                        case "Sale":
                            var sale = command;
                            string receivedCashRegisterCode = sale["CashRegisterCode"]?.ToString() ?? "";
                            if (!string.IsNullOrEmpty(receivedCashRegisterCode) || !string.IsNullOrEmpty(cashRegisterCode))
                            {
                                if (receivedCashRegisterCode != cashRegisterCode)
                                {
                                    errMsg = "Cash register code mismatch, configured code: " + cashRegisterCode + ", received code: " + receivedCashRegisterCode;
                                    return false;
                                }
                            }

                            string vatValue = sale["VATValue"]?.ToString() ?? "";
                            string vat = vatMappings.ContainsKey(vatValue) ? vatMappings[vatValue] : "unknown";
                            if (vat == "unknown")
                            {
                                errMsg = "VAT value not found in VATMappings: " + vatValue;
                                return false;
                            }

                            if (!decimal.TryParse(sale["Price"].ToString(), out decimal priceDecimal))
                            {
                                errMsg = "Invalid price format";
                                return false;
                            }
                            // Price is re-formatted from the parsed decimal with two decimals in
                            // the current culture, so 12.5 becomes "12.50".
                            string strPrice = priceDecimal.ToString("F2");
                            string itemName = SecurityElement.Escape(sale["ItemName"]?.ToString());
                            // Quantity is escaped but not validated or reformatted.
                            string quantity = SecurityElement.Escape(sale["Quantity"]?.ToString());

                            output.AppendLine($"<Command Name=\"SellPLUwithSpecifiedVAT\">\r\n  <Args>\r\n    <Arg Name=\"NamePLU\" Value=\"{itemName}\" />\r\n\t<Arg Name=\"Quantity\" Value=\"{quantity}\" />\r\n    <Arg Name=\"OptionVATClass\" Value=\"{vat}\"/>\r\n    <Arg Name=\"Price\" Value=\"{strPrice}\" />\r\n  </Args>\r\n</Command>");
                            break;

                        case "FreeText":
                            // FreeText emits an OpenReceipt command with operator 1, password 0
                            // and receipt type 0; the command's Text is not used.
                            output.AppendLine($"<Command Name=\"OpenReceipt\">\r\n  <Args>\r\n    <Arg Name=\"OperNum\" Value=\"1\" />\r\n    <Arg Name=\"OperPass\" Value=\"0\" />\r\n    <Arg Name=\"OptionReceipType\" Value=\"0\" Compulsory=\"false\"/>\r\n  </Args>\r\n</Command>");
                            break;

                        case "Payment":
                            if (!decimal.TryParse(command["Amount"].ToString(), out decimal paymentAmountDecimal))
                            {
                                errMsg = "Invalid price format";
                                return false;
                            }
                            // Method is converted to int. 0 pays in cash and closes the receipt; 1
                            // pays the exact sum with payment type 1 and then closes; any other
                            // value cancels the receipt. Amount is validated but never written.
                            switch ((int)command["Method"])
                            {
                                case 0:
                                    output.AppendLine($"<Command Name=\"CashPayCloseReceipt\" />");
                                    break;
                                case 1:
                                    output.AppendLine($"<Command Name=\"PayExactSum_V2\">\r\n  <Args>\r\n    <Arg Name=\"OptionPaymentTypeV2\" Value=\"1\" />\r\n   </Args>\r\n</Command>\r\n<Command Name=\"CloseReceipt\" />");
                                    break;
                                default:
                                    output.AppendLine($"<Command Name=\"CancelReceipt\" />");
                                    break;
                            }


                            break;

                        case "FiscalCode":
                            // Unlike the other commands, FiscalCode is written as a caret line
                            // rather than XML, with the code escaped.
                            output.AppendLine($"CF^{SecurityElement.Escape(SingleLine(command["Code"]))}");
                            break;

                        case "ReportX":
                            // X and Z differ only in the OptionZeroing value passed to
                            // PrintDailyReport.
                            output.AppendLine($"<Command Name=\"PrintDailyReport\">\r\n  <Arg Name=\"OptionZeroing\" Value=\"X\" />\r\n </Command>");
                            break;

                        case "ReportZ":
                            output.AppendLine($"<Command Name=\"PrintDailyReport\">\r\n  <Arg Name=\"OptionZeroing\" Value=\"Z\" />\r\n </Command>");
                            break;


                        default:
                            errMsg = "Unknown command type: " + type;
                            return false;
                    }
                }

                result = output.ToString();
                return true;
            }
            catch (JsonReaderException e)
            {
                errMsg = "Invalid JSON input: " + e.Message;
                return false;
            }
        }

        private static string SingleLine(string value)
        {
            // Each CR and each LF becomes one space, so "a\r\nb" becomes "a  b". Null passes
            // through as null.
            return value?.Replace("\r", " ").Replace("\n", " ");
        }

        private static string SingleLine(JToken token, string format = null)
        {
            // JValue is IFormattable, so a format such as "F2" is applied with the current
            // culture, for example 3 becomes "3.00"; a string-valued token keeps its text. A null
            // token yields null.
            return SingleLine(token is IFormattable formattable ? formattable.ToString(format, null) : token?.ToString());
        }


    }

    public static class Infrastructure
    {
        /// <summary>
        /// Appends a local-time timestamp line and the data to CashRegister_yyyyMMdd.txt, resolved
        /// against the working directory. A new file starts with each local calendar day.
        /// </summary>
        public static void LogToFile(string data)
        {
            string date = DateTime.Now.ToString("yyyyMMdd");
            string filePath = "CashRegister_" + date + ".txt";
            string dateTimeString = DateTime.Now.ToString("yyyyMMdd HH:mm:ss");
            string logEntry = dateTimeString + Environment.NewLine + data + Environment.NewLine;
            File.AppendAllText(filePath, logEntry);
        }
    }
}
