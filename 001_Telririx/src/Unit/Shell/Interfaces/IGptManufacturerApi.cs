namespace Telririx.Unit.Shell.Interfaces
{
  using System;

    /// <summary>
    /// Defines the interface for a manufacturer API instance.
    /// </summary>
    public interface IGptManufacturerApi
    {
        /// <summary>
        /// Fired when the status of the API instance changes.
        /// </summary>
        event EventHandler OnStatusChanged;

        /// <summary>
        /// The connection properties for the manufacturer API.
        /// </summary>
        GptManufacturerApiConnectionProperties GptManufacturerApiConnectionProperties { get; }

        /// <summary>
        /// Human-readable status of the API instance.
        /// </summary>
        string Status { get; }

        /// <summary>
        /// Starts a new manufacturer API request.
        /// </summary>
        /// <param name="operationName">The name of the manufacturer API operation to call.</param>
        /// <param name="jsonRequest">The request data, encoded in JSON format.</param>
        /// <returns>True, if the request successfully started; otherwise False.</returns>
        bool StartManufacturerApiRequest(string operationName, string jsonRequest);

        /// <summary>
        /// Gets the response from a completed manufacturer API request.
        /// </summary>
        /// <returns>Response data encoded in JSON format.</returns>
        string GetResponse();

        /// <summary>
        /// Whether the interface is ready for a new request.
        /// </summary>
        bool IsRequestCompleted { get; }

        /// <summary>
        /// Gets the full default list of game and machine types from the server.
        /// </summary>
        /// <returns>True if the request successfully started; otherwise, False.</returns>
        bool StartGetMachineTypes();

        /// <summary>
        /// Gets the full list of operators.
        /// The results can be retrieved by parsing the result with
        /// ParseOperatorsResponse().
        /// </summary>
        /// <returns>True if the request successfully started; otherwise, False.</returns>
        bool StartGetOperators();

        /// <summary>
        /// Parses a successful GetGameMachineTypes result.
        /// </summary>
        GptManufacturerGamesMachineTypesResponse ParseGamesMachineTypesResponse();

        /// <summary>
        /// Parses a successful GetOperators result.
        /// </summary>
        GptManufacturerOperatorsResponse ParseOperatorsResponse();
    }
}
