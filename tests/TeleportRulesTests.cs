/*
 * Unit tests for TeleportPolicy, DestinationStateFactory and ExcludedTeleportContext, run without
 * a host. A policy is driven by Advance(dt, flag) once per frame and asked CanComplete(areaReady,
 * state) after MarkPlayerMoved. Several tests trace its timers across calls with concrete times.
 * The exclusion tests check which console text counts as goto and how nested exclusion scopes
 * restore one another.
 */
using QuickTeleport.Teleport;
using UnityEngine;
using Xunit;

namespace QuickTeleport.Tests
{
    public class TeleportRulesTests
    {
        /// <summary>
        /// The profile's arguments are portal (true), fade time 0.2, load safety delay 0.5 and the
        /// arrival safety. Advancing by zero and marking the move leaves the policy moved, with no
        /// time elapsed.
        /// </summary>
        private static TeleportPolicy MovedPortal(ArrivalSafety safety)
        {
            var policy = new TeleportPolicy(new TeleportProfile(true, 0.2f, 0.5f, safety));
            policy.Advance(0f, true);
            policy.MarkPlayerMoved();
            return policy;
        }

        [Fact]
        public void ThePlayerMovesOnlyOnceTheScreenIsBlack()
        {
            var portal = new TeleportPolicy(new TeleportProfile(true, 0.2f, 0.5f, ArrivalSafety.Immediate));
            // With the flag false, Advance returns 0, and no completion is allowed before
            // MarkPlayerMoved, even when the area is ready.
            Assert.Equal(0f, portal.Advance(0.1f, false));
            Assert.False(portal.CanComplete(true, null));
            Assert.True(portal.Advance(0.1f, true) > TeleportPolicy.PortalVanillaWindow);
            // Once the flag has been true, a later false call still returns a value past the
            // portal window.
            Assert.True(portal.Advance(0.1f, false) > TeleportPolicy.PortalVanillaWindow);

            var dungeon = new TeleportPolicy(new TeleportProfile(false, 0.2f, 0f, ArrivalSafety.Immediate));
            // A dungeon profile with zero delay returns just over 2, the game's non-distant move
            // time. The game's strict greater-than test needs a value above 2 to move the player.
            Assert.InRange(dungeon.Advance(0.1f, true), 2f, 2.01f);
        }

        [Fact]
        public void APortalArrivesAtTheGamesWindowWhenTheDestinationNeverSettles()
        {
            // The state changes every second, so FullWorld safety never sees a stable destination.
            // After the eighth second of Advance, completion is allowed through the fallback.
            var policy = MovedPortal(ArrivalSafety.FullWorld);
            for (var second = 1; second < 8; second++)
            {
                policy.Advance(1f, true);
                Assert.False(policy.CanComplete(true, new DestinationState(second, second, 0)));
            }

            policy.Advance(1f, true);
            Assert.True(policy.CanComplete(true, new DestinationState(8, 8, 0)));
            Assert.True(policy.UsedVanillaFallback);
        }

        [Fact]
        public void ALostDestinationRestartsTheDelay()
        {
            // The delay is 0.5. The destination is ready at 0.4 and lost at 0.8, which restarts
            // the delay. It is ready again at 1.2, still waiting at 1.6, and completes at 1.7.
            // FirstReadyAt keeps the first readiness, 0.4.
            var policy = MovedPortal(ArrivalSafety.TerrainOnly);
            policy.Advance(0.4f, true);
            Assert.False(policy.CanComplete(true, null));
            policy.Advance(0.4f, true);
            Assert.False(policy.CanComplete(false, null));
            Assert.Equal(1, policy.ReadinessLosses);

            policy.Advance(0.4f, true);
            Assert.False(policy.CanComplete(true, null));
            policy.Advance(0.4f, true);
            Assert.False(policy.CanComplete(true, null));
            policy.Advance(0.1f, true);
            Assert.True(policy.CanComplete(true, null));
            Assert.Equal(0.4f, policy.FirstReadyAt, 3);
        }

        [Fact]
        public void NewObjectsRestartTheStablePeriodButChangedOnesDoNot()
        {
            // Each policy first sees the state at 0.3. Changing the third value at 0.6 counts as a
            // revision change, does not restart the wait, and allows completion at 0.9. Changing
            // the first two at 0.6 counts as a membership change and restarts the wait, so
            // completion comes only at 1.2.
            var changed = MovedPortal(ArrivalSafety.FullWorld);
            var arrived = MovedPortal(ArrivalSafety.FullWorld);
            foreach (var policy in new[] { changed, arrived })
            {
                policy.Advance(0.3f, true);
                Assert.False(policy.CanComplete(true, new DestinationState(1, 10, 100)));
            }

            changed.Advance(0.3f, true);
            Assert.False(changed.CanComplete(true, new DestinationState(1, 10, 101)));
            changed.Advance(0.3f, true);
            Assert.True(changed.CanComplete(true, new DestinationState(1, 10, 101)));
            Assert.Equal(1, changed.DestinationRevisionChanges);
            Assert.Equal(0, changed.DestinationMembershipChanges);

            arrived.Advance(0.3f, true);
            Assert.False(arrived.CanComplete(true, new DestinationState(2, 30, 100)));
            arrived.Advance(0.3f, true);
            Assert.False(arrived.CanComplete(true, new DestinationState(2, 30, 100)));
            arrived.Advance(0.3f, true);
            Assert.True(arrived.CanComplete(true, new DestinationState(2, 30, 100)));
            Assert.Equal(1, arrived.DestinationMembershipChanges);
        }

        [Fact]
        public void TheDestinationStateIgnoresOrderAndTellsMembershipFromRevisions()
        {
            var first = new ZDO(new ZDOID(1L, 1), default);
            var second = new ZDO(new ZDOID(1L, 2), default);
            var third = new ZDO(new ZDOID(1L, 3), default);
            var state = DestinationStateFactory.FromObjects(new[] { first, second, third });
            // States built from the same objects in another order are equal, and dropping one
            // object changes the membership.
            Assert.Equal(state, DestinationStateFactory.FromObjects(new[] { third, first, second }));
            Assert.False(state.HasSameMembership(DestinationStateFactory.FromObjects(new[] { first, second })));

            // SetPosition raises DataRevision, so the membership stays the same while the
            // revisions differ.
            second.SetPosition(new Vector3(1f, 0f, 1f));
            var moved = DestinationStateFactory.FromObjects(new[] { first, second, third });
            Assert.True(state.HasSameMembership(moved));
            Assert.False(state.HasSameRevisions(moved));
        }

        [Fact]
        public void OnlyTheGotoCommandIsExcluded()
        {
            // Case is ignored, and leading spaces and a tab between words are accepted. "gotox"
            // and "go to" are not goto. Whitespace and null return false rather than throwing.
            Assert.True(ExcludedTeleportContext.IsGotoCommand("goto 10 20"));
            Assert.True(ExcludedTeleportContext.IsGotoCommand("  GOTO\t10 20"));
            Assert.False(ExcludedTeleportContext.IsGotoCommand("gotox 10 20"));
            Assert.False(ExcludedTeleportContext.IsGotoCommand("go to 10 20"));
            Assert.False(ExcludedTeleportContext.IsGotoCommand(" "));
            Assert.False(ExcludedTeleportContext.IsGotoCommand(null));

            // A non-goto command still opens a disposable scope, but it leaves the exclusion
            // inactive.
            using (ExcludedTeleportContext.BeginConsoleCommand("help"))
                Assert.False(ExcludedTeleportContext.IsActive);
        }

        [Fact]
        public void NestedExclusionsRestoreTheOuterReason()
        {
            using (ExcludedTeleportContext.BeginConsoleCommand("goto 1 2"))
            {
                var inner = ExcludedTeleportContext.BeginRoutedTeleport();
                Assert.Equal(ExcludedTeleportContext.RoutedRpcReason, ExcludedTeleportContext.ActiveReason);
                // Disposing the inner scope twice pops only once, so the outer goto reason is
                // restored and stays active.
                inner.Dispose();
                inner.Dispose();
                Assert.True(ExcludedTeleportContext.IsActive);
                Assert.Equal(ExcludedTeleportContext.ConsoleGotoReason, ExcludedTeleportContext.ActiveReason);
            }

            Assert.False(ExcludedTeleportContext.IsActive);
            // Once every scope is disposed, no reason remains.
            Assert.Null(ExcludedTeleportContext.ActiveReason);
        }
    }
}
