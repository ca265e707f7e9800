/*
 * Recovery contract whose add and both removals, realtime and recovery, are asynchronous and
 * return Task<bool>, while selecting measures from a DateTime stays synchronous.
 */
using System;
using System.Threading.Tasks;
using System.Collections.Generic;

using Braroro.Elvovia.TC.Omnia.SwarmAdapter.Dto;

namespace Braroro.Elvovia.TC.Omnia.SwarmAdapter.Manager
{
    public interface IManageRecovery
    {
        public Task<bool> Add(MeasureDto measure);
        public Task<bool> RemoveRealtimeMeasure(MeasureDto measure);
        public Task<bool> RemoveRecoveryMeasure(MeasureDto measure);
        public IEnumerable<MeasureDto> SelectMeasuresFrom(DateTime from);
    }
}
