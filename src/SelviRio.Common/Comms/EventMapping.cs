using System;
using System.Collections.Generic;

namespace SelviRio.Common.Comms
{
    /// <summary>
    /// One event as a SelviRio server posts it (JSON). Lists start empty, as the validator and
    /// the processor read them without null checks.
    /// </summary>
    public class EventDataDto
    {
        public int EventId { get; set; }
        public string EventName { get; set; } = string.Empty;
        public int EventSpecId { get; set; }
        public string EventType { get; set; } = string.Empty;
        public string Date { get; set; }
        public int AssetId { get; set; }
        public string AssetName { get; set; } = string.Empty;
        public int AssetPrimaryCategoryId { get; set; }
        public string AssetPrimaryCategoryName { get; set; } = string.Empty;
        public List<string> AssetCategoryNames { get; set; } = new List<string>();
        public List<int> LeafZoneId { get; set; } = new List<int>();
        public List<string> LeafZoneName { get; set; } = new List<string>();
        public string FullLocationPath { get; set; } = string.Empty;
    }

    /// <summary>
    /// A test event sent by the Management Client; EventContent holds an EventDataDto as JSON.
    /// </summary>
    public class SelviRioTestEvent
    {
        public string EventContent { get; set; }
    }

    public class EventMappingRule
    {
        public string Name { get; set; } = string.Empty;
        public bool IsActive { get; set; }
        public EventMappingConditions Conditions { get; set; } = new EventMappingConditions();
        public List<XProtectEvent> XProtectEvents { get; set; } = new List<XProtectEvent>();
    }

    /// <summary>
    /// Every condition starts empty: no names, types, zones, assets or categories, and a blank
    /// path.
    /// </summary>
    public class EventMappingConditions
    {
        public EventNamesCondition EventNamesCondition { get; set; } = new EventNamesCondition();
        public EventTypeCondition EventTypeCondition { get; set; } = new EventTypeCondition();
        public ZonesCondition ZonesCondition { get; set; } = new ZonesCondition();
        public AssetsCondition AssetsCondition { get; set; } = new AssetsCondition();
        public AssetCategoriesCondition AssetCategoriesCondition { get; set; } = new AssetCategoriesCondition();
        public MappingCondition PathCondition { get; set; } = new MappingCondition();
    }

    /// <summary>
    /// A name-field condition compares Value with its Operator; otherwise the subclass's list of
    /// chosen items applies.
    /// </summary>
    public class MappingCondition
    {
        public bool IsNameFieldCondition { get; set; }
        public ConditionOperator Operator { get; set; }
        public string Value { get; set; } = string.Empty;
    }

    public class EventNamesCondition : MappingCondition
    {
        public List<SelviRioEventSpecDto> SelvirioEventNames { get; set; } = new List<SelviRioEventSpecDto>();
    }

    public class EventTypeCondition : MappingCondition
    {
        public List<SelviRioEventTypeDto> EventTypes { get; set; } = new List<SelviRioEventTypeDto>();
    }

    public class ZonesCondition : MappingCondition
    {
        public List<SelviRioZoneDto> Zones { get; set; } = new List<SelviRioZoneDto>();
    }

    public class AssetsCondition : MappingCondition
    {
        public List<SelviRioAssetDto> Assets { get; set; } = new List<SelviRioAssetDto>();
    }

    public class AssetCategoriesCondition : MappingCondition
    {
        public List<SelviRioCategoryDto> Categories { get; set; } = new List<SelviRioCategoryDto>();
    }

    public class SelviRioZoneDto
    {
        public int Id { get; set; }
        public string Name { get; set; }
    }

    public class SelviRioCategoryDto
    {
        public int Id { get; set; }
        public string Name { get; set; }
    }

    /// <summary>
    /// A VMS event: a user-defined event (Id is its GUID) or an analytics event. Two are equal
    /// when their ids are, so each is sent once per SelviRio event.
    /// </summary>
    public class XProtectEvent
    {
        public string Id { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public bool IsUserDefined { get; set; }

        public override bool Equals(object obj) => obj is XProtectEvent other && other.Id == Id;

        public override int GetHashCode() => Id?.GetHashCode() ?? 0;
    }

    /// <summary>
    /// The VMS cameras (Id: the camera's GUID) that a SelviRio zone's events are shown on.
    /// </summary>
    public class ZoneMapping
    {
        public int ZoneId { get; set; }
        public string ZoneName { get; set; } = string.Empty;
        public string MapId { get; set; } = string.Empty;
        public List<ZoneMappingCamera> Cameras { get; set; } = new List<ZoneMappingCamera>();
    }

    public class ZoneMappingCamera
    {
        public string Id { get; set; }
    }

    public class SelviRioPagingInfoDto
    {
    }
}
