/*
 * Measure pipeline contract: single adds report success, aggregation works on one detector's DTO
 * list, batch inserts yield DTOs back, and selection for sending takes an interval argument.
 */
using Braroro.Elvovia.TC.Omnia.SwarmAdapter.Dto;
using Braroro.Elvovia.TC.Omnia.SwarmAdapter.Models;
using System.Collections.Generic;

namespace Braroro.Elvovia.TC.Omnia.SwarmAdapter.Manager
{
    public interface IManageMeasure
    {
        bool Add(MeasureDto measureDto);
        void AggregateMeasureByDetector(Detector detector, List<MeasureDto> measureDtos);
        IEnumerable<MeasureDto> InsertMeasures(List<MeasureDto> measureDtos);
        void RemoveMeasures(List<MeasureDto> measureDtos);
        List<MeasureDto> SelectMeasuresToSend(int intervall);
    }
}
