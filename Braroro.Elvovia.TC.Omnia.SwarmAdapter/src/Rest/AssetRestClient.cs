/*
 * Posts detector and detection-unit data to the Omnia REST endpoint taken from ISwarmConfig.
 * Measurements go to "{guid}/measures" and statuses to "status?guid=...", each under a
 * "detectors/" or "detectionunits/" base. All four methods follow the same steps: build a new
 * HttpClient with that base address and a JSON Accept header, serialize the payload with
 * Newtonsoft.Json, POST it with the configured token as a query parameter, and return true only on
 * a success status. Non-success replies and any exception are logged as warnings and reported as
 * false, so callers never get an exception from here.
 */
using Newtonsoft.Json;
using Braroro.Elvovia.TC.Libs.Abstractions.Logging;
using Braroro.Elvovia.TC.Omnia.SwarmAdapter.Config;
using Braroro.Elvovia.TC.Omnia.SwarmAdapter.Dto.EventDtos.Omnia;
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks; 

namespace Braroro.Elvovia.TC.Omnia.SwarmAdapter.Rest
{
    public class AssetRestClient : IAssetRestClient
    {
        private readonly ISwarmConfig swarmConfig;

        public AssetRestClient(ISwarmConfig swarmConfig)
        {
            // A null config is rejected at construction, so every later call can read the endpoint
            // and token without a check.
            this.swarmConfig = swarmConfig ?? throw new ArgumentNullException(nameof(swarmConfig));
        }

        public async Task<bool> PostDetectionUnitMeasuresAsync(string guid, Measurement measurement)
        {
            // Stays false and is returned only after the catch block has run, because both
            // branches inside the try return directly.
            bool result = false;
            try
            {
                // The client lives for one request and is disposed, with its base address and
                // headers, when the block ends.
                using (var client = new HttpClient())
                {

                    // The endpoint is joined by plain string concatenation, so it must end with a
                    // slash. An endpoint ending in "api/" gives the base "api/detectionunits/",
                    // and the relative "G/measures?token=T" then resolves to
                    // "api/detectionunits/G/measures?token=T".
                    client.BaseAddress = new Uri(swarmConfig.OmniaRestEndpoint + "detectionunits/");
                    client.DefaultRequestHeaders.Accept.Clear();
                    client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

                    StringContent content = new StringContent(JsonConvert.SerializeObject(measurement), Encoding.UTF8, "application/json");
                    // The guid and token are inserted as they are, without escaping, so they must
                    // already be valid in a path and a query string.
                    var response = await client.PostAsync($"{guid}/measures?token={swarmConfig.OmniaRestToken}", content);

                    if (!response.IsSuccessStatusCode)
                    {
                        // The response body is read only on failure and put into the warning, to
                        // show what the server rejected.
                        Logger.Warn($"Unable to send Measurement to OmniaServer. Status code: {response.StatusCode}, Content: {await response.Content.ReadAsStringAsync()}");
                        return false;
                    }

                    Logger.Debug("Measurement sended to OmniaServer. DetectionUnit guid = " + guid);
                    return true;

                }
            }
            catch (Exception ex)
            {
                // Exceptions from building the URI, serializing or the network end up here. They
                // become a false result after the using block has disposed the client.
                Logger.Warn("Error on Post Detectionunits Measures. Detector guid = " + guid, ex);
            }
            return result;
        }

        /// <summary>
        /// Same steps as PostDetectionUnitMeasuresAsync, but the base address uses the "detectors/"
        /// segment.
        /// </summary>
        public async Task<bool> PostDetectorMeasuresAsync(string guid, Measurement measurement)
        {
            bool result = false;
            try
            {
                using (var client = new HttpClient())
                {
                    client.BaseAddress = new Uri(swarmConfig.OmniaRestEndpoint + "detectors/");
                    client.DefaultRequestHeaders.Accept.Clear();
                    client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

                    StringContent content = new StringContent(JsonConvert.SerializeObject(measurement), Encoding.UTF8, "application/json");

                    var response = await client.PostAsync($"{guid}/measures?token={swarmConfig.OmniaRestToken}", content);

                    if (!response.IsSuccessStatusCode)
                    {
                        Logger.Warn($"Unable to send Measurement to OmniaServer. Status code: {response.StatusCode}, Content: {await response.Content.ReadAsStringAsync()}");
                        return false;
                    }

                    Logger.Debug("Measurement sended to OmniaServer. DetectionUnit guid = " + guid);
                    return true;

                }
            }
            catch (Exception ex)
            {
                Logger.Warn("Error on Post Detector Measures. Detector guid = " + guid, ex);
            }
            return result;
        }

        /// <summary>
        /// Status posts put the guid in the query string next to the token, not in the path as the
        /// measure posts do.
        /// </summary>
        public async Task<bool> PostDetectorStatusAsync(string guid, OmniaStatus omniaStatus)
        {
            bool result = false;
            try
            {
                using (var client = new HttpClient())
                {

                    client.BaseAddress = new Uri(swarmConfig.OmniaRestEndpoint + "detectors/");
                    client.DefaultRequestHeaders.Accept.Clear();
                    client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

                    StringContent content = new StringContent(JsonConvert.SerializeObject(omniaStatus), Encoding.UTF8, "application/json");

                    // With the base "…/detectors/", this resolves to
                    // "…/detectors/status?guid=G&token=T".
                    var response = await client.PostAsync($"status?guid={guid}&token={swarmConfig.OmniaRestToken}", content);

                    if (!response.IsSuccessStatusCode)
                    {
                        Logger.Warn($"Unable to send Detector status to OmniaServer. Status code: {response.StatusCode}, Content: {await response.Content.ReadAsStringAsync()}");
                        return false;
                    }

                    Logger.Debug("Detector status sent to OmniaServer. DetectionUnit guid = " + guid);
                    return true;

                }
            }
            catch (Exception ex)
            {
                Logger.Warn("Error on Post Detector Status. Detector guid = " + guid, ex);
            }
            return result;
        }

        /// <summary>
        /// Mirrors PostDetectorStatusAsync under the "detectionunits/" segment. It returns false on
        /// a non-success status or on any exception.
        /// </summary>
        public async Task<bool> PostDetectionUnitStatusAsync(string guid, OmniaStatus omniaStatus)
        {
            bool result = false;
            try
            {
                using (var client = new HttpClient())
                {

                    client.BaseAddress = new Uri(swarmConfig.OmniaRestEndpoint + "detectionunits/");
                    client.DefaultRequestHeaders.Accept.Clear();
                    client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

                    StringContent content = new StringContent(JsonConvert.SerializeObject(omniaStatus), Encoding.UTF8, "application/json");

                    var response = await client.PostAsync($"status?guid={guid}&token={swarmConfig.OmniaRestToken}", content);

                    if (!response.IsSuccessStatusCode)
                    {
                        Logger.Warn($"Unable to send Detectionunits status to OmniaServer. Status code: {response.StatusCode}, Content: {await response.Content.ReadAsStringAsync()}");
                        return false;
                    }

                    Logger.Debug("Detectionunits status sent to OmniaServer. DetectionUnit guid = " + guid);
                    return true;

                }
            }
            catch (Exception ex)
            {
                Logger.Warn("Error on Post DetectionUnit Status. DetectionUnit guid = " + guid, ex);
            }

            return result;
        }
    }
}
