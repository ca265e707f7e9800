/*
 * One counted object as a value: equality and hashing use the same seven fields, so duplicates
 * collapse in a HashSet or dictionary.
 */
using System;

namespace Braroro.Elvovia.TC.Omnia.SwarmAdapter.Dto
{
    /// <summary>
    /// One counted object. Two measures are equal when all fields but the store Id are equal.
    /// </summary>
    public class MeasureDto : IEquatable<MeasureDto>
    {
        /// <summary>
        /// Left out of equality, so a row read back from the store matches the same measure built
        /// without an Id.
        /// </summary>
        public int Id { get; set; }
        public string Class { get; set; }
        public string Direction { get; set; }
        /// <summary>
        /// Compared by ticks alone: Kind is ignored, and a local and a UTC value of one instant
        /// differ.
        /// </summary>
        public DateTime MeasurementTime { get; set; }
        public string DetectioUnitDescription { get; set; }
        public string DetectioUnitExsternalId { get; set; }
        public string DetectorDescription { get; set; }
        public string DetectorExsternalId { get; set; }

        public bool Equals(MeasureDto other)
        {
            return other != null && Class == other.Class && Direction == other.Direction && MeasurementTime == other.MeasurementTime
                && DetectioUnitDescription == other.DetectioUnitDescription && DetectioUnitExsternalId == other.DetectioUnitExsternalId
                && DetectorDescription == other.DetectorDescription && DetectorExsternalId == other.DetectorExsternalId;
        }

        /// <summary>
        /// Any other type, or null, gives false.
        /// </summary>
        public override bool Equals(object obj) => Equals(obj as MeasureDto);

        public override int GetHashCode() => HashCode.Combine(Class, Direction, MeasurementTime, DetectioUnitDescription, DetectioUnitExsternalId, DetectorDescription, DetectorExsternalId);
    }
}
