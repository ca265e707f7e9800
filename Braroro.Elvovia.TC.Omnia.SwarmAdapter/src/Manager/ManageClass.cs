/*
 * Keeps in-memory caches of parameter, measure-class and detector-parameter records in front of an
 * IDAOClass store, and creates any record the store lacks. Each GetOrAdd method checks its cache
 * first, then selects from the store, then inserts and selects again, and caches only a non-null
 * result. GetOrAddMeasureClass first makes sure its parameter exists through
 * GetOrAddParameterClass. That method and GetMeasureClasses share one lock, while detector
 * parameters have their own. Failures inside the lookups are logged rather than thrown, and the
 * caller gets null or whatever value was held when the failure happened.
 */
using Braroro.Elvovia.TC.Libs.Abstractions.Logging;
using Braroro.Elvovia.TC.Omnia.SwarmAdapter.Data.Omnia;
using Braroro.Elvovia.TC.Omnia.SwarmAdapter.Models;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Braroro.Elvovia.TC.Omnia.SwarmAdapter.Manager
{
  public class ManageClass : IManageClass
  {
    #region Fields

    /// <summary>
    /// Both locks are static while the caches belong to each instance, so all instances of this
    /// class queue on the same two locks. parameterClassLock guards parameterClass and
    /// measureClasses, and detectorParameterLock guards detectorParameters.
    /// </summary>
    private static readonly object parameterClassLock = new object();
    private static readonly object detectorParameterLock = new object();

    private readonly IDAOClass daoClass;

    /// <summary>
    /// Caches a single parameter, the one last asked for; asking for another pair of IDs replaces
    /// it.
    /// </summary>
    private ParameterClass parameterClass = null;
    private List<MeasureClass> measureClasses = new List<MeasureClass>();
    private List<DetectorParameter> detectorParameters = new List<DetectorParameter>();

    #endregion Fields

    #region Constructor

    /// <summary>
    /// A null provider fails at construction, so every later method can call daoClass without a
    /// check.
    /// </summary>
    public ManageClass(IDAOClass classProvider)
    {
      daoClass = classProvider ?? throw new ArgumentNullException("classProvider");
    }

    #endregion Constructor

    #region Methods

    public DetectorParameter GetOrAddDetectorParameter(int detectorID, int parameterID)
    {
      DetectorParameter result = null;

      lock (detectorParameterLock)
      {
        try
        {
          // The cache is filled one pair at a time. A pair whose lookup or insert failed is not
          // cached, so the next call tries the store again.
          result = detectorParameters.FirstOrDefault(x => x.DetectorID == detectorID && x.ParameterID == parameterID);
          if (result == null)
          {
            result = daoClass.SelectDetectorParameter(detectorID, parameterID);
            if (result == null)
            {
              Logger.Debug($"Insert new DetectorParameter. DetectorID: {detectorID} - ParameterID: {parameterID}");

              if (daoClass.InsertDetectorParameter(detectorID, parameterID))
              {
                // Selecting after the insert returns the stored row rather than an object built
                // here.
                result = daoClass.SelectDetectorParameter(detectorID, parameterID);
              }
              else
              {
                Logger.Warn($"Error on insert CD_Detectors. DetectorID = {detectorID} - ParameterID = {parameterID}");
              }
            }

            if (result != null)
            {
              detectorParameters.Add(result);
            }
          }
        }
        catch (Exception e)
        {
          // result keeps what it held when the failure came, so a row already read is still
          // returned.
          Logger.Warn($"Error on Get Or Add DetectorParameter. DetectorID: {detectorID} - ParameterID: {parameterID}", e);
        }
      }

      return result;
    }

    public MeasureClass GetOrAddMeasureClass(int parameterID, string description, int subSystemID)
    {
      // Without a parameter, found or created, no class is looked up or inserted.
      if (GetOrAddParameterClass(parameterID, subSystemID) == null)
        return null;

      MeasureClass result = null;

      lock (parameterClassLock)
      {
        try
        {
          // The classes of a parameter load once, when none of them is cached yet; another
          // parameterID loads its own classes beside them.
          if (!measureClasses.Any(x => x.ParameterID == parameterID))
          {
            // If the store returns no classes for this parameter, nothing is added and the next
            // call selects them again.
            measureClasses.AddRange(daoClass.SelectMeasureClasses(parameterID));
          }

          // string.Equals is ordinal and case-sensitive, so "Low" and "low" count as two classes.
          result = measureClasses.FirstOrDefault(x => x.ParameterID == parameterID
                                                && x.Description.Equals(description));
          if (result == null)
          {
            result = daoClass.SelectMeasureClass(parameterID, description);
            if (result == null)
            {
              Logger.Debug($"Insert new Class. Description: {description} - ParameterID: {parameterID}");

              // Progress numbers follow the cached classes of the same parameter: with ProgressIDs
              // 1, 2 and 5 the new class gets 6; with none cached it gets 1.
              var progressID = measureClasses.Where(x => x.ParameterID == parameterID).Select(x => x.ProgressID).DefaultIfEmpty(0).Max() + 1;
              // A false return logs a warning and leaves result null; nothing is retried within
              // this call.
              if (daoClass.InsertMeasureClass(parameterID, description, progressID))
              {
                result = daoClass.SelectMeasureClass(parameterID, description);
              }
              else
              {
                Logger.Warn($"Error on insert CD_Classes. ParameterID = {parameterID} - Description = {description} - ProgressID = {progressID}");
              }
            }

            // A class that could not be read or inserted stays out of the cache.
            if (result != null)
            {
              measureClasses.Add(result);
            }
          }
        }
        catch (Exception e)
        {
          Logger.Warn($"Error on Get Or Add MeasureClass. Description: {description} - ParameterID: {parameterID} - SubSystemID: {subSystemID}", e);
        }
      }

      return result;
    }

    public ParameterClass GetOrAddParameterClass(int parameterID, int subSystemID)
    {
      lock (parameterClassLock)
      {
        try
        {
          // The cached parameter is read again when another parameterID or subSystemID is asked
          // for.
          if (parameterClass == null || parameterClass.ParameterID != parameterID || parameterClass.SubSystemID != subSystemID)
          {
            parameterClass = daoClass.SelectParameter(parameterID, subSystemID);
            if (parameterClass == null)
            {
              Logger.Debug($"Insert new Parameter. SubSystemID: {subSystemID} - ParameterID: {parameterID}");

              if (daoClass.InsertParameter(parameterID, subSystemID))
              {
                parameterClass = daoClass.SelectParameter(parameterID, subSystemID);
              }
              else
              {
                Logger.Warn($"Error on insert CD_Parameters. ParameterID = {parameterID} - SubSystemID = {subSystemID}");
              }
            }
          }
        }
        catch (Exception e)
        {
          Logger.Warn($"Error on Get Or Add Parameter. ParameterID = {parameterID} - SubSystemID = {subSystemID}", e);
        }
      }

      // After a failure this can be the parameter cached by an earlier call for other IDs, or
      // null.
      return parameterClass;
    }

    public List<MeasureClass> GetMeasureClasses()
    {
      try
      {
        // Returns a copy so callers cannot change the cache, taken under the lock that guards it.
        lock (parameterClassLock)
        {
          return measureClasses.ToList();
        }
      }
      catch (Exception e)
      {
        Logger.Warn("Error on GetMeasureClasses", e);
      }

      // Reached only when copying threw; callers then get an empty list instead of null.
      return new List<MeasureClass>();
    }

    #endregion Methods
  }
}
