// Stand-in for gpt-mapi.exe, GPT's manufacturer API program, which the shell runs from its folder
// for one request at a time: `gpt-mapi <operation> "<json request>"`, the answer, as JSON, on
// standard output. It answers from its data file gpt-mapi.xml beside it, which holds the
// operators and the games machine types that GPT knows:
//   gmGetResource      {"connectionProperties": {...}, "query": "/operators" or "/gamesMachineTypes"}
//                      -> {"statusCode": 0, "statusMessage": "OK", "payload": [the list]}
//   gmRegisterRequest  {"connectionProperties": {...}, "registerMessage": "<the GPT library's>"}
//                      -> the payload's registerCompletionMessage, for the GPT library, names the
//                         registration when the message's machine type and operator are known
// A failure is a non-zero statusCode with its statusMessage: no data file (500), an unknown
// operation, resource, machine type or operator, or a request that is not JSON (400). What it
// answered goes to devices.out as "gpt-mapi: ...".
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;
using System.Xml;
using Stubs;

namespace Telririx.Stub.GptMapi
{
    public static class GptMapi
    {
        private static readonly JavaScriptSerializer Json = new JavaScriptSerializer();

        public static int Main(string[] args)
        {
            Dictionary<string, object> answer = Answer(args);
            DeviceFeed.Log("gpt-mapi", "{0} {1}: {2} {3}", args.Length > 0 ? args[0] : string.Empty,
                args.Length > 1 ? Text(Parse(args[1]), "query") : string.Empty, answer["statusCode"], answer["statusMessage"]);
            Console.WriteLine(Json.Serialize(answer));
            return 0;
        }

        private static Dictionary<string, object> Answer(string[] args)
        {
            if (args.Length != 2)
            {
                return Failure(400, "Usage: gpt-mapi <operation> <json request>");
            }
            Dictionary<string, object> request = Parse(args[1]);
            if (request == null)
            {
                return Failure(400, "The request is not JSON");
            }

            string dataFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "gpt-mapi.xml");
            XmlDocument data = new XmlDocument();
            try
            {
                data.Load(dataFile);
            }
            catch (Exception exception)
            {
                return Failure(500, "Cannot read " + Path.GetFileName(dataFile) + ": " + exception.Message);
            }

            switch (args[0])
            {
                case "gmGetResource":
                    return GetResource(data, Text(request, "query"));
                case "gmRegisterRequest":
                    return Register(data, Parse(Text(request, "registerMessage")));
                default:
                    return Failure(400, "Unknown operation " + args[0]);
            }
        }

        private static Dictionary<string, object> GetResource(XmlDocument data, string query)
        {
            switch (query)
            {
                case "/operators":
                    return Success(data.SelectNodes("/GptManufacturerApi/Operator").Cast<XmlElement>().Select(o => new Dictionary<string, object>
                    {
                        { "operatorName", o.GetAttribute("Name") },
                        { "operatorToken", o.GetAttribute("Token") }
                    }));
                case "/gamesMachineTypes":
                    return Success(data.SelectNodes("/GptManufacturerApi/MachineType").Cast<XmlElement>().Select(m => new Dictionary<string, object>
                    {
                        { "machineTypeToken", m.GetAttribute("Token") },
                        { "awpTypeDescription", m.GetAttribute("Description") },
                        { "machineCategory", m.GetAttribute("Category") },
                        { "className", m.GetAttribute("ClassName") },
                        { "defaultMachineImageUrl", m.GetAttribute("ImageUrl") },
                        { "defaultMinAgeForPlay", decimal.Parse(m.GetAttribute("MinAgeForPlay")) },
                        { "overrideMinAgeForPlay", m.GetAttribute("OverrideMinAgeForPlay") == "true" }
                    }));
                default:
                    return Failure(400, "Unknown resource " + query);
            }
        }

        /// <summary>
        /// Registers the asset when the register message names a machine type and an operator the
        /// data file holds; the completion message repeats the registration with the operator's
        /// name.
        /// </summary>
        private static Dictionary<string, object> Register(XmlDocument data, Dictionary<string, object> message)
        {
            if (message == null)
            {
                return Failure(400, "The register message is not JSON");
            }
            string asset = Text(message, "manufacturerAssetToken");
            string machineType = Text(message, "machineTypeToken");
            string operatorToken = Text(message, "operatorToken");
            XmlElement operatorElement = data.SelectNodes("/GptManufacturerApi/Operator").Cast<XmlElement>().FirstOrDefault(o => o.GetAttribute("Token") == operatorToken);
            if (asset.Length == 0)
            {
                return Failure(400, "No asset token");
            }
            if (!data.SelectNodes("/GptManufacturerApi/MachineType").Cast<XmlElement>().Any(m => m.GetAttribute("Token") == machineType))
            {
                return Failure(400, "Unknown machine type " + machineType);
            }
            if (operatorElement == null)
            {
                return Failure(400, "Unknown operator " + operatorToken);
            }

            string completion = Json.Serialize(new Dictionary<string, object>
            {
                { "manufacturerAssetToken", asset },
                { "machineTypeToken", machineType },
                { "operatorToken", operatorToken },
                { "operatorName", operatorElement.GetAttribute("Name") },
                { "requestTimeStamp", message.ContainsKey("requestTimeStamp") ? message["requestTimeStamp"] : 0 }
            });
            return Success(new[]
            {
                new Dictionary<string, object>
                {
                    { "manufacturerAssetToken", asset },
                    { "machineTypeToken", machineType },
                    { "registerCompletionMessage", completion }
                }
            });
        }

        private static Dictionary<string, object> Parse(string json)
        {
            try
            {
                return Json.Deserialize<Dictionary<string, object>>(json);
            }
            catch (Exception)
            {
                return null;
            }
        }

        private static string Text(Dictionary<string, object> json, string name)
        {
            object value;
            return json != null && json.TryGetValue(name, out value) && value != null ? value.ToString() : string.Empty;
        }

        private static Dictionary<string, object> Success(IEnumerable<Dictionary<string, object>> payload)
        {
            return new Dictionary<string, object> { { "statusCode", 0 }, { "statusMessage", "OK" }, { "payload", payload.ToList() } };
        }

        private static Dictionary<string, object> Failure(int statusCode, string statusMessage)
        {
            return new Dictionary<string, object> { { "statusCode", statusCode }, { "statusMessage", statusMessage } };
        }
    }
}
