/*
 * Tests EventMappingValidator by building one active rule that accepts events of type Alarm,
 * letting each test change its conditions, and asserting whether Validate accepts a fixed sample
 * event. Event() supplies the values the conditions compare against: spec id 4, asset 9,
 * categories Staff and Guards, leaf zone 7 named Hall and the path Site/Hall. The tests pin down
 * how id lists, name-field operators, null condition sets and inactive rules combine into
 * acceptance or rejection.
 */
using System;
using System.Collections.Generic;
using SelviRio.Common;
using SelviRio.Common.Comms;
using SelviRio.Service.Domain;
using Xunit;

namespace SelviRio.Tests
{
    public class EventMappingValidatorTests
    {
        /// <summary>
        /// Sample event that every test validates unless it passes its own; the conditions below
        /// are chosen to hit or miss these values.
        /// </summary>
        private static EventDataDto Event() => new EventDataDto
        {
            EventName = "Door forced", EventSpecId = 4, EventType = "Alarm", AssetId = 9, AssetName = "Tag 9",
            AssetPrimaryCategoryId = 2, AssetPrimaryCategoryName = "Staff", AssetCategoryNames = new List<string> { "Guards" },
            LeafZoneId = new List<int> { 7 }, LeafZoneName = new List<string> { "Hall" }, FullLocationPath = "Site/Hall"
        };

        /// <summary>Whether one active rule for events of type Alarm, with the given conditions, accepts the event.</summary>
        private static bool Accepts(Action<EventMappingConditions> conditions, EventDataDto eventData = null, bool active = true)
        {
            var rule = new EventMappingRule { Name = "Rule", IsActive = active };
            // The type is added in lower case while the event says Alarm, so every accepting case
            // here also depends on the type comparison ignoring case.
            rule.Conditions.EventTypeCondition.EventTypes.Add(new SelviRioEventTypeDto { Name = "alarm" });
            conditions(rule.Conditions);
            // With one rule in the list, a count of 1 means that rule accepted the event; a null
            // eventData falls back to the sample.
            return new EventMappingValidator(new List<EventMappingRule> { rule }).Validate(eventData ?? Event()).Count == 1;
        }

        /// <summary>
        /// Turns on the name-field comparison for asset categories; the theory below shows that
        /// both the primary category name and the other category names are compared.
        /// </summary>
        private static Action<EventMappingConditions> Category(ConditionOperator op, string value) =>
            c => { c.AssetCategoriesCondition.IsNameFieldCondition = true; c.AssetCategoriesCondition.Operator = op; c.AssetCategoriesCondition.Value = value; };

        [Fact]
        public void EmptyLocationConditionsAcceptAnyLocationButAChosenZoneMustMatch()
        {
            Assert.True(Accepts(c => { }));
            Assert.False(Accepts(c => { }, active: false));
            // An Info event fails the type condition, so even this otherwise empty rule rejects
            // it.
            Assert.False(Accepts(c => { }, new EventDataDto { EventType = "Info" }));
            // Zone ids are compared with the event's LeafZoneId list: 7 is in it and 8 is not.
            Assert.True(Accepts(c => c.ZonesCondition.Zones.Add(new SelviRioZoneDto { Id = 7 })));
            Assert.False(Accepts(c => c.ZonesCondition.Zones.Add(new SelviRioZoneDto { Id = 8 })));
            // Asset 9 equals the event's AssetId, and with no zones listed no zone is required.
            Assert.True(Accepts(c => c.AssetsCondition.Assets.Add(new SelviRioAssetDto { Id = 9 })));
        }

        [Fact]
        public void EventNamesMatchByIdOrByNameField()
        {
            Assert.True(Accepts(c => c.EventNamesCondition.SelvirioEventNames.Add(new SelviRioEventSpecDto { Id = 4, Name = "Door forced" })));
            // Shared setup: it clears the type list and switches event names to a name-field
            // comparison, leaving Operator at its default, with which the pattern ^Door accepts
            // 'Door forced'.
            Action<EventMappingConditions> regex = c => { c.EventTypeCondition.EventTypes.Clear(); c.EventNamesCondition.IsNameFieldCondition = true; c.EventNamesCondition.Value = "^Door"; };
            Assert.True(Accepts(regex));
            // A pattern that does not compile must reject the event; an exception out of Validate
            // would fail this assert.
            Assert.False(Accepts(c => { regex(c); c.EventNamesCondition.Value = "[unclosed"; }));
            // Matches compares ignoring case, so 'DOOR FORCED' accepts; for the same reason
            // DifferentFrom with 'door forced' rejects.
            Assert.True(Accepts(c => { regex(c); c.EventNamesCondition.Operator = ConditionOperator.Matches; c.EventNamesCondition.Value = "DOOR FORCED"; }));
            Assert.False(Accepts(c => { regex(c); c.EventNamesCondition.Operator = ConditionOperator.DifferentFrom; c.EventNamesCondition.Value = "door forced"; }));
        }

        [Fact]
        public void AMissingConditionSetAcceptsAndAMissingNameOrTypeConditionCountsAsEmpty()
        {
            // A rule whose Conditions is null accepts the event, so Validate returns it as the one
            // entry.
            Assert.Single(new EventMappingValidator(new List<EventMappingRule> { new EventMappingRule { IsActive = true, Conditions = null } }).Validate(Event()));
            // With the name condition removed, the type condition alone decides, and Alarm passes.
            Assert.True(Accepts(c => c.EventNamesCondition = null));
            // Without a type condition the name list decides: the listed spec shares the event's
            // id 4 but not its name, and the rule must reject, so a matching id alone is not
            // enough.
            Assert.False(Accepts(c => { c.EventTypeCondition = null; c.EventNamesCondition.SelvirioEventNames.Add(new SelviRioEventSpecDto { Id = 4, Name = "Door opened" }); }));
        }

        [Theory]
        [InlineData("staff", true, false)]
        [InlineData("GUARDS", true, false)]
        [InlineData("Visitors", false, true)]
        public void AssetCategoryDifferentFromHoldsExactlyWhenMatchesDoesNot(string value, bool matches, bool differs)
        {
            // DifferentFrom is the exact negation of Matches: 'staff' hits the primary category
            // and 'GUARDS' a category name, both ignoring case, while 'Visitors' hits neither.
            Assert.Equal(matches, Accepts(Category(ConditionOperator.Matches, value)));
            Assert.Equal(differs, Accepts(Category(ConditionOperator.DifferentFrom, value)));
        }

        [Fact]
        public void ZoneAndPathNameFieldsCompareEveryLeafZoneAndTheFullPath()
        {
            // 'hall' equals the leaf zone Hall ignoring case, so DifferentFrom rejects.
            Action<EventMappingConditions> zone = c => { c.ZonesCondition.IsNameFieldCondition = true; c.ZonesCondition.Operator = ConditionOperator.DifferentFrom; c.ZonesCondition.Value = "hall"; };
            Assert.False(Accepts(zone));
            // 'Lobby' differs from every leaf zone name, so the rule accepts.
            Assert.True(Accepts(c => { zone(c); c.ZonesCondition.Value = "Lobby"; }));
            // The path condition works on FullLocationPath without IsNameFieldCondition; '/Hall$'
            // matches the end of 'Site/Hall'.
            Assert.True(Accepts(c => { c.PathCondition.Operator = ConditionOperator.RegEx; c.PathCondition.Value = "/Hall$"; }));
            // Matches does not accept 'Site', which is only a prefix of 'Site/Hall'.
            Assert.False(Accepts(c => { c.PathCondition.Operator = ConditionOperator.Matches; c.PathCondition.Value = "Site"; }));
        }
    }
}
