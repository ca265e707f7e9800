/*
 * Keeps an in-memory last-known UP/DOWN status for detectors and detection units, and sends each
 * new or changed status to a REST client. The public methods look up the GUID in the matching list
 * under a static lock. An unknown GUID is posted and then cached, while a known one is posted only
 * when the report flips its cached value. The cache changes only after the post returns true, so a
 * failed post keeps the old state and the same report is posted again next time. Every post is
 * waited on synchronously, and exceptions are logged, never rethrown to the caller.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Braroro.Elvovia.TC.Libs.Abstractions;
using Braroro.Elvovia.TC.Libs.Abstractions.Logging;
using Braroro.Elvovia.TC.Omnia.SwarmAdapter.Dto.EventDtos.Omnia;
using Braroro.Elvovia.TC.Omnia.SwarmAdapter.Rest;

namespace Braroro.Elvovia.TC.Omnia.SwarmAdapter.Manager
{
    public class ManageStatus : IManageStatus
    {
        private readonly IAssetRestClient assetRestClient;

        /// <summary>
        /// Both lists hold only objects built by GetOmniaStatus, so every entry has exactly one
        /// STATUS parameter at index 0, which the update methods read and write.
        /// </summary>
        private List<OmniaStatus> detectorStatusList = new List<OmniaStatus>();
        private List<OmniaStatus> detectionUnitStatusList = new List<OmniaStatus>();
        /// <summary>
        /// Static, so the lists of every instance are guarded by one shared lock. The nested lock
        /// statements in the private methods re-enter it on the same thread without blocking.
        /// </summary>
        private static readonly object statusLock = new object();

        private enum AssetStatusEnum
        {
            UP,
            DOWN,
            NO_INFO
        }

        private enum AssetType
        {
            DetectionUnit,
            Detector,
        }

        public ManageStatus(IAssetRestClient assetRestClient)
        {
            this.assetRestClient = assetRestClient ?? throw new ArgumentNullException(nameof(assetRestClient));
        }

        public void InsertOrUpdateDetectorStatus(string detectorGuid, bool isUp)
        {
            try
            {
                // The lookup and the insert run under the lock, so two calls for the same new GUID
                // cannot both take the insert path and add duplicate entries.
                lock (statusLock)
                {
                    // Matching uses exact ordinal string equality, so GUIDs that differ only in
                    // letter case are tracked as separate assets.
                    if (detectorStatusList.Any(x => x.GUID == detectorGuid))
                    {
                        UpdateDetectorStatus(detectorGuid, isUp);
                    }
                    else
                    {
                        InsertNewAssetStatus(detectorGuid, isUp, AssetType.Detector);
                    }
                }
            }
            catch (Exception ex)
            {
                // This also catches failures from the insert path, including a post failure
                // rethrown by Wait in InsertAssetOmniaStatus, because InsertNewAssetStatus calls
                // it outside its own try block.
                Logger.Warn($@"Error on manage detector status", ex);
            }
        }

        public void InsertOrUpdateDetectionUnitStatus(string detectionUnitGuid, bool isUp)
        {
            try
            {
                lock (statusLock)
                {
                    if (detectionUnitStatusList.Any(x => x.GUID == detectionUnitGuid))
                    {
                        UpdateDetectionUnitStatus(detectionUnitGuid, isUp);
                    }
                    else
                    {
                        InsertNewAssetStatus(detectionUnitGuid, isUp, AssetType.DetectionUnit);
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Warn($@"Error on manage detectionUnit status", ex);
            }
        }

        private void InsertNewAssetStatus(string assetGuid, bool isUp, AssetType assetType)
        {
            Logger.Debug($@"Receive new status. AssetType: {assetType} - assetGuid ""{assetGuid}"" - Is up: {isUp}");

            // The post runs under the lock its caller holds, like the posts of the update methods.
            OmniaStatus omniaStatus = InsertAssetOmniaStatus(assetGuid, isUp, assetType);
            lock (statusLock)
            {
                try
                {
                    // A null result means the post returned false. Nothing is cached, so the next
                    // report for this GUID takes the insert path again.
                    if (omniaStatus != null)
                    {
                        switch (assetType)
                        {
                            case AssetType.DetectionUnit:
                                detectionUnitStatusList.Add(omniaStatus);
                                break;
                            case AssetType.Detector:
                                detectorStatusList.Add(omniaStatus);
                                break;
                        }
                    }
                }
                catch (Exception ex)
                {
                    Logger.Warn($@"Error on add new status. AssetType: {assetType} - assetGuid ""{assetGuid}"" - Is up: {isUp}", ex);
                }
            }
        }

        private void UpdateDetectorStatus(string detectorGuid, bool isUp)
        {
            lock (statusLock)
            {
                try
                {
                    OmniaStatus detectorStatus = detectorStatusList.FirstOrDefault(x => x.GUID == detectorGuid);
                    if (detectorStatus != null)
                    {
                        // Only a change is posted; a report that matches the cached value, such as
                        // cached UP with isUp true, sends nothing. Cached UP with isUp false posts
                        // DOWN, and the value becomes DOWN only if the post returns true;
                        // otherwise it stays UP and the next false report posts again.
                        if (detectorStatus.StatusParameters[0].Value.Equals(AssetStatusEnum.UP.ToString()) && (isUp == false))
                        {
                            Logger.Debug("Receive status on Detector \"" + detectorGuid + "\". Old status: \"" + AssetStatusEnum.UP.ToString() + "\" - New status: \"" + AssetStatusEnum.DOWN.ToString() + "\"");
                            if (InsertAssetOmniaStatus(detectorGuid, isUp, AssetType.Detector) != null)
                            {
                                // The cached entry gets its own timestamp here, because the object
                                // that was posted is discarded.
                                detectorStatus.LastUpdateTimeUTC = $"{Clock.Now:s}Z";
                                detectorStatus.StatusParameters[0].Value = AssetStatusEnum.DOWN.ToString();
                            }
                        }
                        // This is a separate if, not an else, but it cannot fire in the same call,
                        // because it needs isUp true while the branch above needs isUp false.
                        if (detectorStatus.StatusParameters[0].Value.Equals(AssetStatusEnum.DOWN.ToString()) && (isUp == true))
                        {
                            Logger.Debug("Receive status on Detector \"" + detectorGuid + "\". Old status: \"" + AssetStatusEnum.DOWN.ToString() + "\" - New status: \"" + AssetStatusEnum.UP.ToString() + "\"");
                            if (InsertAssetOmniaStatus(detectorGuid, isUp, AssetType.Detector) != null)
                            {
                                detectorStatus.LastUpdateTimeUTC = $"{Clock.Now:s}Z";
                                detectorStatus.StatusParameters[0].Value = AssetStatusEnum.UP.ToString();
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // An exception from the post, wrapped in AggregateException by Wait, lands
                    // here before any assignment, so the cached value and timestamp stay as they
                    // were.
                    Logger.Warn($@"Error on update Detector status. DetectionUnit: {detectorGuid} - Is up: {isUp}", ex);
                }
            }
        }

        private void UpdateDetectionUnitStatus(string detectionUnitGuid, bool isUp)
        {
            lock (statusLock)
            {
                try
                {
                    OmniaStatus detectionUnitStatus = detectionUnitStatusList.FirstOrDefault(x => x.GUID == detectionUnitGuid);
                    if (detectionUnitStatus != null)
                    {
                        // Same transition rule as UpdateDetectorStatus, applied to the detection
                        // unit list: post only on an UP/DOWN flip, and update the cache only when
                        // the post succeeds.
                        if (detectionUnitStatus.StatusParameters[0].Value.Equals(AssetStatusEnum.UP.ToString()) && (isUp == false))
                        {
                            Logger.Debug("Receive status on DetectionUnit \"" + detectionUnitGuid + "\". Old status: \"" + AssetStatusEnum.UP.ToString() + "\" - New status: \"" + AssetStatusEnum.DOWN.ToString() + "\"");
                            if (InsertAssetOmniaStatus(detectionUnitGuid, isUp, AssetType.DetectionUnit) != null)
                            {
                                detectionUnitStatus.LastUpdateTimeUTC = $"{Clock.Now:s}Z";
                                detectionUnitStatus.StatusParameters[0].Value = AssetStatusEnum.DOWN.ToString();
                            }
                        }
                        if (detectionUnitStatus.StatusParameters[0].Value.Equals(AssetStatusEnum.DOWN.ToString()) && (isUp == true))
                        {
                            Logger.Debug("Receive status on DetectionUnit \"" + detectionUnitGuid + "\". Old status: \"" + AssetStatusEnum.NO_INFO.ToString() + "\" - New status: \"" + AssetStatusEnum.UP.ToString() + "\"");
                            if (InsertAssetOmniaStatus(detectionUnitGuid, isUp, AssetType.DetectionUnit) != null)
                            {
                                detectionUnitStatus.LastUpdateTimeUTC = $"{Clock.Now:s}Z";
                                detectionUnitStatus.StatusParameters[0].Value = AssetStatusEnum.UP.ToString();
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    Logger.Warn($@"Error on update DetectionUnit status. DetectionUnit: {detectionUnitGuid} - Is up: {isUp}", ex);
                }
            }
        }

        /// <summary>
        /// This blocks the calling thread until the post completes, and it runs while statusLock is
        /// held.
        /// </summary>
        private OmniaStatus InsertAssetOmniaStatus(string assetGuid, bool isUp, AssetType assetType)
        {
            // Both cases map isUp the same way. The DOWN initializer is kept only for an assetType
            // outside the two cases.
            AssetStatusEnum assetStatus = AssetStatusEnum.DOWN;
            switch (assetType)
            {
                case AssetType.DetectionUnit:
                    assetStatus = isUp ? AssetStatusEnum.UP : AssetStatusEnum.DOWN;
                    break;
                case AssetType.Detector:
                    assetStatus = isUp ? AssetStatusEnum.UP : AssetStatusEnum.DOWN;
                    break;
            }

            OmniaStatus omniaStatus = GetOmniaStatus(assetGuid, assetStatus);
            Task<bool> task = InsertAssetStatusAsync(assetGuid, omniaStatus, assetType);
            // If the REST call faults, Wait rethrows the failure as AggregateException to the
            // caller's catch block instead of returning.
            task.Wait();
            // A false result from the client maps to null, which callers read as a failed post
            // that must leave the cache untouched.
            if (task.Result == true)
            {
                return omniaStatus;
            }
            else
            {
                return null;
            }
        }

        private OmniaStatus GetOmniaStatus(string assetGuid, AssetStatusEnum status)
        {
            // The time is Clock.Now in the sortable "s" format with a literal Z appended, giving
            // the shape yyyy-MM-ddTHH:mm:ssZ.
            return new OmniaStatus
            {
                GUID = assetGuid,
                LastUpdateTimeUTC = $"{Clock.Now:s}Z",
                StatusParameters = new List<StatusParameter>
                {
                    new StatusParameter
                    {
                        Parameter = @"STATUS",
                        Value = status.ToString()
                    }
                }
            };
        }

        private async Task<bool> InsertAssetStatusAsync(string assetGuid, OmniaStatus omniaStatus, AssetType assetType)
        {
            if (omniaStatus == null)
            {
                return false;
            }

            // Routes to the client method for the asset type. Any other value yields false, which
            // the caller treats like a failed post.
            switch (assetType)
            {
                case AssetType.DetectionUnit:
                    return await assetRestClient.PostDetectionUnitStatusAsync(assetGuid, omniaStatus);
                case AssetType.Detector:
                    return await assetRestClient.PostDetectorStatusAsync(assetGuid, omniaStatus);
                default:
                    return false;
            }
        }
    }
}
