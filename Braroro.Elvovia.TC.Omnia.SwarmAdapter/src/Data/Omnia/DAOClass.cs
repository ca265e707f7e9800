/*
 * Reads and writes three code tables: measure classes per parameter (CD_Classes), parameters per
 * subsystem (CD_Parameters) and detector-parameter links (CD_Detectors). Each lookup returns the
 * first matching row or default, and each insert returns true when at least one row was written.
 */
using System.Collections.Generic;
using System.Linq;
using Braroro.Elvovia.TC.Libs.Abstractions.Mapping;
using Braroro.Elvovia.TC.Omnia.SwarmAdapter.Models;

namespace Braroro.Elvovia.TC.Omnia.SwarmAdapter.Data.Omnia
{
    public class DAOClass : DAOBase, IDAOClass
    {
        public DAOClass(IMapperResolver mapper) : base(mapper)
        {
        }

        /// <summary>
        /// Description is matched next to ParameterID, so a class is found by the exact text given
        /// to InsertMeasureClass, as the database compares strings.
        /// </summary>
        public MeasureClass SelectMeasureClass(int parameterID, string description)
        {
            return Select<MeasureClass>("SELECT * FROM CD_Classes WHERE ParameterID = @ParameterID AND Description = @Description",
                new Dictionary<string, object> { ["@ParameterID"] = parameterID, ["@Description"] = description }).FirstOrDefault();
        }

        public List<MeasureClass> SelectMeasureClasses(int parameterID)
        {
            return Select<MeasureClass>("SELECT * FROM CD_Classes WHERE ParameterID = @ParameterID", new Dictionary<string, object> { ["@ParameterID"] = parameterID });
        }

        public ParameterClass SelectParameter(int parameterID, int subSystem)
        {
            return Select<ParameterClass>("SELECT * FROM CD_Parameters WHERE ParameterID = @ParameterID AND SubSystemID = @SubSystemID",
                new Dictionary<string, object> { ["@ParameterID"] = parameterID, ["@SubSystemID"] = subSystem }).FirstOrDefault();
        }

        /// <summary>
        /// Tells whether a detector is linked to a parameter; default when no link exists.
        /// </summary>
        public DetectorParameter SelectDetectorParameter(int detectorID, int parameterID)
        {
            return Select<DetectorParameter>("SELECT * FROM CD_Detectors WHERE DetectorID = @DetectorID AND ParameterID = @ParameterID",
                new Dictionary<string, object> { ["@DetectorID"] = detectorID, ["@ParameterID"] = parameterID }).FirstOrDefault();
        }

        /// <summary>
        /// A plain VALUES insert with no existence check: inserting the same parameter and
        /// description twice writes two rows unless a table constraint refuses the second, so
        /// SelectMeasureClass is the way to test first.
        /// </summary>
        public bool InsertMeasureClass(int parameterID, string description, int progressID)
        {
            return Execute("INSERT INTO CD_Classes (ParameterID, Description, ProgressID) VALUES (@ParameterID, @Description, @ProgressID)",
                new Dictionary<string, object> { ["@ParameterID"] = parameterID, ["@Description"] = description, ["@ProgressID"] = progressID });
        }

        /// <summary>
        /// Same as above for parameters: nothing here checks for an existing ParameterID and
        /// SubSystemID pair.
        /// </summary>
        public bool InsertParameter(int parameterID, int subSystem)
        {
            return Execute("INSERT INTO CD_Parameters (ParameterID, SubSystemID) VALUES (@ParameterID, @SubSystemID)",
                new Dictionary<string, object> { ["@ParameterID"] = parameterID, ["@SubSystemID"] = subSystem });
        }

        public bool InsertDetectorParameter(int detectorID, int parameterID)
        {
            return Execute("INSERT INTO CD_Detectors (DetectorID, ParameterID) VALUES (@DetectorID, @ParameterID)",
                new Dictionary<string, object> { ["@DetectorID"] = detectorID, ["@ParameterID"] = parameterID });
        }
    }
}
