/*
 * Data-access contract for measure classes, parameters and detector-parameter links; selects
 * return model objects and inserts return a bool outcome.
 */
using Braroro.Elvovia.TC.Omnia.SwarmAdapter.Models;
using System.Collections.Generic;

namespace Braroro.Elvovia.TC.Omnia.SwarmAdapter.Data.Omnia
{
    public interface IDAOClass
    {
        public MeasureClass SelectMeasureClass(int parameterID, string description);
        public List<MeasureClass> SelectMeasureClasses(int parameterID);
        public ParameterClass SelectParameter(int parameterID, int subSystem);
        public DetectorParameter SelectDetectorParameter(int detectorID, int parameterID);
        /// <summary>
        /// A class insert also takes a progressID, which neither class lookup uses as a key.
        /// </summary>
        public bool InsertMeasureClass(int parameterID, string description, int progressID);
        public bool InsertParameter(int parameterID, int subSystem);
        public bool InsertDetectorParameter(int detectorID, int parameterID);
    }
}
