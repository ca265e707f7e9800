/*
 * Manager contract for measure classes, parameters and detector-parameter links; its get-or-add
 * methods return models, where IDAOClass inserts return only a bool.
 */
using Braroro.Elvovia.TC.Omnia.SwarmAdapter.Models;
using System.Collections.Generic;

namespace Braroro.Elvovia.TC.Omnia.SwarmAdapter.Manager
{
    public interface IManageClass
    {
        public List<MeasureClass> GetMeasureClasses();
        public DetectorParameter GetOrAddDetectorParameter(int detectorID, int parameterID);
        public MeasureClass GetOrAddMeasureClass(int parameterID, string description, int subSystemID);
        public ParameterClass GetOrAddParameterClass(int parameterID, int subSystemID);
    }
}
