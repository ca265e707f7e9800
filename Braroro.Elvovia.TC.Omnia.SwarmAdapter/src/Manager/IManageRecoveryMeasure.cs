/*
 * Aggregates a detector's measures and inserts a batch, here with an explicit aggregationTime,
 * unlike the IManageMeasure insert.
 */
using System.Collections.Generic;

using Braroro.Elvovia.TC.Omnia.SwarmAdapter.Models;
using Braroro.Elvovia.TC.Omnia.SwarmAdapter.Dto;

namespace Braroro.Elvovia.TC.Omnia.SwarmAdapter.Manager
{
    public interface IManageRecoveryMeasure
    {
        void AggregateMeasureByDetectorAndTime(Detector detector, List<MeasureDto> measureDtos);
        IEnumerable<MeasureDto> InsertMeasures(List<MeasureDto> measureDtos, int aggregationTime);
    }
}
