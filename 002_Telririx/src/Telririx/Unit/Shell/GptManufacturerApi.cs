/*
 * Calls the manufacturer API by running gpt-mapi.exe with an operation name and a quoted JSON
 * request, then collects the tool's standard output as the response. Only one request runs at a
 * time: the process field is set while the tool runs and cleared when it exits. A caller starts a
 * request with StartGetOperators or StartGetMachineTypes, waits for OnStatusChanged or
 * IsRequestCompleted to report "Exited", and then calls the matching Parse method to deserialize
 * the gathered output.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using Telririx.Unit.Shell.Interfaces;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace Telririx.Unit.Shell
{
    public class GptManufacturerApi : IGptManufacturerApi
    {
        private Process process;
        private string rootName;
        private string fileName;
        private ProcessWindowStyle windowStyle;
        private string status;
        private StringBuilder stdoutStringBuilder;

        private string operationName;

        private enum MessageSource
        {
            GptApi
        };

        private class GptManufacturerRegisterRequest
        {
            [JsonProperty(PropertyName = "connectionProperties")]
            public GptManufacturerApiConnectionProperties GptManufacturerApiConnectionProperties { get; set; }
            public string RegisterMessage { get; set; }
        }

        /// <summary>
        /// Serializes as {"connectionProperties": {...}, "query": "/operators"}. The JsonProperty
        /// attribute fixes the first name, and the camel-case naming strategy turns Query into
        /// query.
        /// </summary>
        private class GptManufacturerGetResourceRequest
        {
            [JsonProperty(PropertyName = "connectionProperties")]
            public GptManufacturerApiConnectionProperties GptManufacturerApiConnectionProperties { get; set; }
            public string Query { get; set; }
        }

        private JsonSerializerSettings jsonSerializerSettings;

        public GptManufacturerApiConnectionProperties GptManufacturerApiConnectionProperties { get; private set; }

        public GptManufacturerApi(GptManufacturerApiConnectionProperties gptManufacturerApiConnectionProperties)
        {
            this.GptManufacturerApiConnectionProperties = gptManufacturerApiConnectionProperties;
            jsonSerializerSettings = new JsonSerializerSettings()
            {
                ContractResolver = new DefaultContractResolver()
                {
                    NamingStrategy = new CamelCaseNamingStrategy()
                },
                Formatting = Formatting.Indented
            };

            // Both paths are fixed here, so a later change of the process's current directory does
            // not change where gpt-mapi.exe is looked for.
            rootName = System.Environment.CurrentDirectory;
            fileName = Path.Combine(rootName, "gpt-mapi.exe");

            LogMessage(MessageSource.GptApi, "rootName: " + rootName);
            LogMessage(MessageSource.GptApi, "fileName: " + fileName);
        }

        /// <summary>
        /// Raised by the Status setter on every assignment, including from process_Exited. With no
        /// SynchronizingObject set, that handler runs on a thread-pool thread, so UI handlers need
        /// to marshal to their own thread.
        /// </summary>
        public event EventHandler OnStatusChanged;

        /// <summary>
        /// Only "Exited" counts, so a rejected second request, which sets "Already running", does
        /// not make the running one look finished, and a failed launch never reports completion.
        /// </summary>
        public bool IsRequestCompleted
        {
            get
            {
                return this.Status == "Exited";
            }
        }

        /// <summary>
        /// Returns null before any request. Otherwise it returns every output line so far, joined
        /// with no separators, so indented JSON printed over many lines arrives as one string.
        /// </summary>
        public string GetResponse()
        {
            return stdoutStringBuilder?.ToString();
        }

        /// <summary>
        /// Any failure, including a null result, surfaces as the same "Could not deserialize"
        /// exception, because the catch also replaces the inner "Bad response" exception. The
        /// status fields are logged only on success.
        /// </summary>
        public GptManufacturerOperatorsResponse ParseOperatorsResponse()
        {
            GptManufacturerOperatorsResponse responseModel = null;
            try
            {
                responseModel = JsonConvert.DeserializeObject<GptManufacturerOperatorsResponse>(GetResponse());
                if (responseModel == null)
                {
                    throw new Exception("Bad response from GetOperators API call");
                }
            }
            catch (Exception)
            {
                throw new Exception("Could not deserialize response from GetOperators API call");
            }

            LogMessage(MessageSource.GptApi, string.Format("responseModel.StatusCode: {0}", responseModel.StatusCode));
            LogMessage(MessageSource.GptApi, "responseModel.StatusMessage: " + responseModel.StatusMessage);
            return responseModel;
        }

        public GptManufacturerGamesMachineTypesResponse ParseGamesMachineTypesResponse()
        {
            GptManufacturerGamesMachineTypesResponse responseModel = null;
            try
            {
                responseModel = JsonConvert.DeserializeObject<GptManufacturerGamesMachineTypesResponse>(GetResponse());
                if (responseModel == null)
                {
                    throw new Exception("Bad response from GetGamesMachineTypes API call");
                }
            }
            catch (Exception)
            {
                throw new Exception("Could not deserialize response from GetGamesMachineTypes API call");
            }

            LogMessage(MessageSource.GptApi, string.Format("responseModel.StatusCode: {0}", responseModel.StatusCode));
            LogMessage(MessageSource.GptApi, "responseModel.StatusMessage: " + responseModel.StatusMessage);
            return responseModel;
        }

        public string Status
        {
            get
            {
                return status;
            }
            protected set
            {
                status = value;
                OnStatusChanged?.Invoke(this, EventArgs.Empty);
            }
        }


        public bool StartGetMachineTypes()
        {
            GptManufacturerGetResourceRequest request = new GptManufacturerGetResourceRequest
            {
                GptManufacturerApiConnectionProperties = this.GptManufacturerApiConnectionProperties,
                Query = "/gamesMachineTypes"
            };
            string jsonRequest = JsonConvert.SerializeObject(request, jsonSerializerSettings);
            return StartManufacturerApiRequest("gmGetResource", jsonRequest);
        }

        public bool StartGetOperators()
        {
            GptManufacturerGetResourceRequest request = new GptManufacturerGetResourceRequest
            {
                GptManufacturerApiConnectionProperties = this.GptManufacturerApiConnectionProperties,
                Query = "/operators"
            };
            string jsonRequest = JsonConvert.SerializeObject(request, jsonSerializerSettings);
            return StartManufacturerApiRequest("gmGetResource", jsonRequest);
        }

        /// <summary>
        /// Builds the command line as the operation name followed by the JSON in double quotes,
        /// then starts the tool. It returns false, with a matching Status, when a request is
        /// already running, a path is missing or the launch throws. operationName is stored before
        /// these checks, so it holds the latest requested operation even when that request is
        /// refused.
        /// </summary>
        public bool StartManufacturerApiRequest(string operationName, string jsonRequest)
        {
            this.operationName = operationName;

            if (process != null)
            {
                Status = "Already running";
                return false;
            }
            if (rootName == null || fileName == null)
            {
                Status = "Not configured";
                return false;
            }

            StringBuilder sb = new StringBuilder();
            sb.Append(operationName);
            sb.Append(" \"");
            // Escapes the JSON for Windows argument parsing. Each quote gets its preceding
            // backslashes doubled plus one more, and trailing backslashes are doubled so they do
            // not escape the closing quote. For {"q":"x"} the argument text becomes {\"q\":\"x\"},
            // and an existing \" becomes \\\".
            sb.Append(Regex.Replace(Regex.Replace(jsonRequest, @"(\\*)""", @"$1$1\"""), @"(\\+)$", "$1$1"));
            sb.Append("\"");

            if (LaunchProcess(fileName, rootName, sb.ToString()) < 0)
            {
                Status = "Failed to launch API";
                return false;
            }
            Status = "Running";
            return true;
        }

        private int LaunchProcess(string fileName, string workingDirectory, string args)
        {
            int result = -1;

            try
            {
                // A fresh builder per request drops the previous response, so the response must be
                // read before the next request starts.
                stdoutStringBuilder = new StringBuilder();

                process = new Process();
                process.StartInfo.FileName = fileName;
                process.StartInfo.WorkingDirectory = workingDirectory;
                process.StartInfo.Arguments = args;
                // Shell execution is off because output redirection requires it.
                // EnableRaisingEvents makes Exited fire, and BeginOutputReadLine starts the
                // asynchronous line callbacks.
                process.StartInfo.UseShellExecute = false;
                process.StartInfo.RedirectStandardOutput = true;
                process.StartInfo.WindowStyle = windowStyle;
                process.StartInfo.CreateNoWindow = true;
                process.EnableRaisingEvents = true;
                process.Exited += new EventHandler(process_Exited);
                process.OutputDataReceived += new DataReceivedEventHandler(process_OutputDataReceived);
                process.Start();
                process.BeginOutputReadLine();
                result = 0;
            }
            catch (Exception)
            {
                // Closing and clearing process here keeps a failed launch from blocking later
                // requests with "Already running".
                process.Close();
                process = null;
            }
            return result;
        }

        void process_Exited(object sender, EventArgs e)
        {
            if (process != null)
            {
                // Clearing process here is what allows the next StartManufacturerApiRequest to
                // run.
                // Waits until the asynchronous stdout reader has delivered every line.
                process.WaitForExit();
                process.Exited -= new EventHandler(process_Exited);
                process.OutputDataReceived -= new DataReceivedEventHandler(process_OutputDataReceived);
                process.Close();
                process = null;
            }
            // Set only after WaitForExit, so a handler that reacts to "Exited" by parsing sees the
            // whole output.
            Status = "Exited";
        }

        /// <summary>
        /// e.Data is null at end of stream, and Append adds nothing for a null string.
        /// </summary>
        void process_OutputDataReceived(object sender, DataReceivedEventArgs e)
        {
            System.Console.WriteLine("stdout: {0}", e.Data);
            if (stdoutStringBuilder != null)
            {
                stdoutStringBuilder.Append(e.Data);
            }
        }

        public void Close()
        {
            if (process != null)
                process.CloseMainWindow();
        }

        private void LogMessage(MessageSource messageSource, String description)
        {
        }
    }
}
