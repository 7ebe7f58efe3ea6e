/*
 * Picks which configured event mapping rules apply to an incoming SelviRio event. A quick
 * prefilter first drops inactive rules and rules whose event name or type lists clearly cannot
 * match. Each rule that remains then has its full condition set checked. In that check, the event
 * name and type conditions are combined with OR, the zone, asset, category and path conditions are
 * combined with OR, and both groups must pass. The matched rules are returned and logged.
 * Name-field conditions compare text with a regex, with a case-insensitive equality test, or with
 * its negation. List conditions compare ids.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using SelviRio.Common;
using SelviRio.Common.Comms;

namespace SelviRio.Service.Domain
{
    internal class EventMappingValidator
    {
        /// <summary>
        /// The rules are copied into this private list, so adding to or removing from the caller's
        /// list later does not change what is validated. A null argument leaves the list empty, and
        /// then every event is reported as not found.
        /// </summary>
        private readonly List<EventMappingRule> eventMappings = new List<EventMappingRule>();

        public EventMappingValidator(List<EventMappingRule> eventMappings)
        {
            if (eventMappings != null)
                this.eventMappings.AddRange(eventMappings);
        }

        /// <summary>
        /// Returns the matching rules in their stored order, each at most once. When nothing
        /// matches, it returns an empty list, never null.
        /// </summary>
        public List<EventMappingRule> Validate(EventDataDto eventDataDto)
        {
            List<EventMappingRule> results = new List<EventMappingRule>();
            List<EventMappingRule> eventMappingsForEvent = GetActiveEventMappingsForEvent(eventDataDto);

            // This log message covers only rules rejected by the prefilter. Rules that pass the
            // prefilter but fail the full condition check are dropped without a log entry.
            if (eventMappingsForEvent.Count == 0)
            {
                Logger.Log($"SelviRio event \"{eventDataDto.EventName}\" ({eventDataDto.EventId}) was not found in any event mapping.", false, Logger.LogLevel.Default, 0, "INIT");
                return results;
            }

            foreach (var eventMapping in eventMappingsForEvent)
            {
                if (ValidateConditionSet(eventDataDto, eventMapping.Conditions))
                {
                    results.Add(eventMapping);
                    Logger.Log($"SelviRio event {eventDataDto.EventName} ({eventDataDto.EventId}) was validated for the event mapping \"{eventMapping.Name}\" and was mapped to the VMS event(s) \"{string.Join(", ", eventMapping.XProtectEvents.Select(ev => ev.Name))}\".", false, Logger.LogLevel.Default, 0, "INIT");
                }
            }

            return results;
        }

        /// <summary>
        /// A null condition set accepts the event. Otherwise at least one of the name and type
        /// conditions must pass, and so must the non-event side. For example, a type list
        /// containing "alarm", together with a zone Matches "Lobby", accepts an event of type
        /// "Alarm" whose leaf zones are ["Lobby", "Floor 1"]. With neither a name nor a type
        /// condition, the result is false.
        /// </summary>
        private bool ValidateConditionSet(EventDataDto eventDataDto, EventMappingConditions conditionSet)
        {
            if (conditionSet == null)
                return true;

            // Event Name and Type Conditions Validation

            bool eventNameOrTypeMatch = false;

            if (conditionSet.EventNamesCondition != null)
            {
                bool eventNameMatch = false;
                // A name-field condition tests the event name text. A list condition instead
                // checks whether any listed SelviRio event's Id equals the event's EventSpecId. An
                // operator other than the three handled leaves the match false.
                if (conditionSet.EventNamesCondition.IsNameFieldCondition)
                {
                    switch (conditionSet.EventNamesCondition.Operator)
                    {
                        case ConditionOperator.RegEx:
                            eventNameMatch = RegexMatch(eventDataDto.EventName, conditionSet.EventNamesCondition.Value);
                            break;
                        case ConditionOperator.Matches:
                            eventNameMatch = String.Compare(eventDataDto.EventName, conditionSet.EventNamesCondition.Value, StringComparison.OrdinalIgnoreCase) == 0;
                            break;
                        case ConditionOperator.DifferentFrom:
                            eventNameMatch = String.Compare(eventDataDto.EventName, conditionSet.EventNamesCondition.Value, StringComparison.OrdinalIgnoreCase) != 0;
                            break;
                        default:
                            break;
                    }
                }
                else
                    eventNameMatch = conditionSet.EventNamesCondition.SelvirioEventNames.Any(selviRioEvent => selviRioEvent.Id == eventDataDto.EventSpecId);
                // Because of the OR, a matching name is enough even if a type condition is present
                // and fails.
                eventNameOrTypeMatch |= eventNameMatch;
            }

            if (conditionSet.EventTypeCondition != null)
            {
                bool eventTypeMatch = false;
                if (conditionSet.EventTypeCondition.IsNameFieldCondition)
                {
                    switch (conditionSet.EventTypeCondition.Operator)
                    {
                        case ConditionOperator.RegEx:
                            eventTypeMatch = RegexMatch(eventDataDto.EventType, conditionSet.EventTypeCondition.Value);
                            break;
                        case ConditionOperator.Matches:
                            eventTypeMatch = StringComparer.OrdinalIgnoreCase.Compare(eventDataDto.EventType, conditionSet.EventTypeCondition.Value) == 0;
                            break;
                        case ConditionOperator.DifferentFrom:
                            eventTypeMatch = StringComparer.OrdinalIgnoreCase.Compare(eventDataDto.EventType, conditionSet.EventTypeCondition.Value) != 0;
                            break;
                        default:
                            break;
                    }
                }
                else
                    eventTypeMatch = conditionSet.EventTypeCondition.EventTypes.Any(eventType => StringComparer.OrdinalIgnoreCase.Compare(eventType.Name, eventDataDto.EventType) == 0);
                eventNameOrTypeMatch |= eventTypeMatch;
            }

            // Non-event Condition Validation

            bool nonEventConditionMatch = false;

            // These flags are set only by a condition that is present and empty: a list condition
            // with no entries, or a path with a blank value. A missing condition leaves its flag
            // false.
            bool zoneFilterEmpty = false;
            bool assetFilterEmpty = false;
            bool categoryFilterEmpty = false;
            bool pathFilterEmpty = false;

            if (conditionSet.ZonesCondition != null)
            {
                bool zoneNameMatch = false;
                if (conditionSet.ZonesCondition.IsNameFieldCondition)
                {
                    switch (conditionSet.ZonesCondition.Operator)
                    {
                        case ConditionOperator.RegEx:
                            // Zones are tested against every leaf zone name of the event. Matches
                            // and RegEx pass if any one leaf passes.
                            zoneNameMatch = eventDataDto.LeafZoneName.Any(leafZoneName => RegexMatch(leafZoneName, conditionSet.ZonesCondition.Value));
                            break;
                        case ConditionOperator.Matches:
                            zoneNameMatch = eventDataDto.LeafZoneName.Any(leafZoneName => StringComparer.OrdinalIgnoreCase.Compare(leafZoneName, conditionSet.ZonesCondition.Value) == 0);
                            break;
                        case ConditionOperator.DifferentFrom:
                            // DifferentFrom on zones requires that no leaf zone name equals the value;
                            // an event with no leaf zones passes.
                            zoneNameMatch = eventDataDto.LeafZoneName.All(leafZoneName => StringComparer.OrdinalIgnoreCase.Compare(leafZoneName, conditionSet.ZonesCondition.Value) != 0);
                            break;
                        default:
                            break;
                    }
                }
                else
                {
                    // An empty zone list sets the flag and also makes Any return false, so the
                    // empty list adds nothing to the OR by itself.
                    zoneFilterEmpty = conditionSet.ZonesCondition.Zones.Count == 0;
                    zoneNameMatch = conditionSet.ZonesCondition.Zones.Any(zone => eventDataDto.LeafZoneId.Contains(zone.Id));
                }
                nonEventConditionMatch |= zoneNameMatch;
            }

            if (conditionSet.AssetsCondition != null)
            {
                // Starts true, so an operator outside RegEx, Matches and DifferentFrom counts as a match
                // here, while the zone and path blocks start false and count it as a miss.
                bool assetNameMatch = true;
                if (conditionSet.AssetsCondition.IsNameFieldCondition)
                {
                    switch (conditionSet.AssetsCondition.Operator)
                    {
                        case ConditionOperator.RegEx:
                            assetNameMatch = RegexMatch(eventDataDto.AssetName, conditionSet.AssetsCondition.Value);
                            break;
                        case ConditionOperator.Matches:
                            assetNameMatch = StringComparer.OrdinalIgnoreCase.Compare(eventDataDto.AssetName, conditionSet.AssetsCondition.Value) == 0;
                            break;
                        case ConditionOperator.DifferentFrom:
                            assetNameMatch = StringComparer.OrdinalIgnoreCase.Compare(eventDataDto.AssetName, conditionSet.AssetsCondition.Value) != 0;
                            break;
                        default:
                            break;
                    }
                }
                else
                {
                    assetFilterEmpty = conditionSet.AssetsCondition.Assets.Count == 0;
                    // Asset list conditions compare ids. An empty list makes Any false, which
                    // overrides the true starting value.
                    assetNameMatch = conditionSet.AssetsCondition.Assets.Any(asset => asset.Id == eventDataDto.AssetId);
                }
                nonEventConditionMatch |= assetNameMatch;
            }

            if (conditionSet.AssetCategoriesCondition != null)
            {
                bool assetCategoryMatch = true;
                if (conditionSet.AssetCategoriesCondition.IsNameFieldCondition)
                {
                    switch (conditionSet.AssetCategoriesCondition.Operator)
                    {
                        case ConditionOperator.RegEx:
                            // The primary category name is tested first. The other category names
                            // are tried only if it fails.
                            assetCategoryMatch = RegexMatch(eventDataDto.AssetPrimaryCategoryName, conditionSet.AssetCategoriesCondition.Value) || eventDataDto.AssetCategoryNames.Any(assetCategoryName => RegexMatch(assetCategoryName, conditionSet.AssetCategoriesCondition.Value));
                            break;
                        case ConditionOperator.Matches:
                            assetCategoryMatch = StringComparer.OrdinalIgnoreCase.Compare(eventDataDto.AssetPrimaryCategoryName, conditionSet.AssetCategoriesCondition.Value) == 0 || eventDataDto.AssetCategoryNames.Any(assetCategoryName => StringComparer.OrdinalIgnoreCase.Compare(assetCategoryName, conditionSet.AssetCategoriesCondition.Value) == 0);
                            break;
                        case ConditionOperator.DifferentFrom:
                            // DifferentFrom holds when the primary category differs and no
                            // secondary name equals the value, exactly when Matches does not.
                            assetCategoryMatch = StringComparer.OrdinalIgnoreCase.Compare(eventDataDto.AssetPrimaryCategoryName, conditionSet.AssetCategoriesCondition.Value) != 0 && eventDataDto.AssetCategoryNames.All(assetCategoryName => StringComparer.OrdinalIgnoreCase.Compare(assetCategoryName, conditionSet.AssetCategoriesCondition.Value) != 0);
                            break;
                        default:
                            break;
                    }
                }
                else
                {
                    categoryFilterEmpty = conditionSet.AssetCategoriesCondition.Categories.Count == 0;
                    // Unlike the name-field branch, the list branch checks only the primary
                    // category id, not the secondary categories.
                    assetCategoryMatch = conditionSet.AssetCategoriesCondition.Categories.Any(category => category.Id == eventDataDto.AssetPrimaryCategoryId);
                }
                nonEventConditionMatch |= assetCategoryMatch;
            }

            if (conditionSet.PathCondition != null)
            {
                // The path condition ignores IsNameFieldCondition and always uses the operator on
                // FullLocationPath. A blank value counts as an empty filter and never matches.
                pathFilterEmpty = String.IsNullOrWhiteSpace(conditionSet.PathCondition.Value);
                bool pathMatch = false;
                if (!pathFilterEmpty)
                {
                    switch (conditionSet.PathCondition.Operator)
                    {
                        case ConditionOperator.RegEx:
                            pathMatch = RegexMatch(eventDataDto.FullLocationPath, conditionSet.PathCondition.Value);
                            break;
                        case ConditionOperator.Matches:
                            pathMatch = StringComparer.OrdinalIgnoreCase.Compare(eventDataDto.FullLocationPath, conditionSet.PathCondition.Value) == 0;
                            break;
                        case ConditionOperator.DifferentFrom:
                            pathMatch = StringComparer.OrdinalIgnoreCase.Compare(eventDataDto.FullLocationPath, conditionSet.PathCondition.Value) != 0;
                            break;
                        default:
                            break;
                    }
                }
                nonEventConditionMatch |= pathMatch;
            }

            // The non-event side also passes when all four filters are present and empty. For
            // example, an empty zone list, an empty asset list, an empty category list and a blank
            // path pass together. If one of the four is missing, its flag stays false, so this
            // fallback does not apply.
            nonEventConditionMatch = nonEventConditionMatch || (zoneFilterEmpty && assetFilterEmpty && categoryFilterEmpty && pathFilterEmpty);

            return eventNameOrTypeMatch && nonEventConditionMatch;
        }

        /// <summary>
        /// This is a cheap prefilter on the event name and type before the full check. Passing it
        /// does not guarantee a match in ValidateConditionSet.
        /// </summary>
        private List<EventMappingRule> GetActiveEventMappingsForEvent(EventDataDto eventDataDto)
        {
            return eventMappings
                .Where(eventMapping =>
                {
                    if (!eventMapping.IsActive)
                        return false;
                    // A rule with no condition set goes on to ValidateConditionSet, which accepts it.
                    // Any name-field name condition lets the rule through this prefilter, since a
                    // regex or DifferentFrom cannot be judged against the name list. A missing
                    // name or type condition counts here as an empty one.
                    if (eventMapping.Conditions == null)
                        return true;
                    // Here the name list is matched on Name with case-sensitive ==, while
                    // ValidateConditionSet matches the same list on Id against EventSpecId. So a
                    // rule let through by name can still fail later.
                    if (eventMapping.Conditions.EventNamesCondition?.SelvirioEventNames.Any(ev => ev.Name == eventDataDto.EventName) == true || eventMapping.Conditions.EventNamesCondition?.IsNameFieldCondition == true)
                        return true;
                    // When the type list is missing or has no case-insensitive match, the rule
                    // survives only if the type condition is a name-field one. Otherwise, a type
                    // list match lets it through.
                    if (eventMapping.Conditions.EventTypeCondition?.EventTypes.Any(eventType => StringComparer.OrdinalIgnoreCase.Compare(eventType.Name, eventDataDto.EventType) == 0) != true)
                        return eventMapping.Conditions.EventTypeCondition?.IsNameFieldCondition == true;

                    return true;
                })
                .ToList();
        }

        /// <summary>
        /// Surrounding whitespace is trimmed from the pattern. An empty pattern returns false
        /// without running a regex.
        /// </summary>
        private bool RegexMatch(string searchable, string pattern)
        {
            bool doesMatch = false;
            pattern = pattern.Trim();
            if (string.IsNullOrEmpty(pattern))
                return doesMatch;
            try
            {
                // This match is case-sensitive and unanchored, unlike the OrdinalIgnoreCase
                // equality tests. For example, "Door" matches "Front Door open" but not "front
                // door". An invalid pattern or a null input throws, and the catch turns that into
                // false.
                doesMatch = Regex.IsMatch(searchable, pattern);
            }
            catch
            {
                return doesMatch;
            }

            return doesMatch;
        }

        private bool SQLLike(string searchable, string pattern)
        {
            pattern = pattern.Trim();
            if (string.IsNullOrWhiteSpace(pattern))
                return false;
            Regex regex = new Regex("\\A" + new Regex("\\.|\\$|\\^|\\{|\\[|\\(|\\||\\)|\\*|\\+|\\?|\\\\").Replace(pattern, ch => "\\" + ch.ToString()).Replace('_', '.').Replace("%", ".*") + "\\z", RegexOptions.Singleline);
            return regex.IsMatch(searchable);
        }
    }
}
