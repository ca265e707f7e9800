using System.Collections.Generic;

namespace Braroro.Elvovia.TC.Omnia.SwarmAdapter.Config
{
    /// <summary>
    /// Per camera node: its position and the event codes its region events are sent with.
    /// </summary>
    public interface IItemsMapperConfig
    {
        List<ItemMapper> Items { get; set; }
    }
}
