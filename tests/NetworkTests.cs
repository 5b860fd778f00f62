/*
 * Runs the example as a real host process and a real client process on a free loopback port, each
 * with its own config that rolls only one effect, and checks through status dumps that both sides
 * agree on buying, eating, shrinking, stomping and mimics. Send does not wait for anything. Status
 * sends its commands plus status and blocks until the dump ends, so time inside the game passes
 * only through the wait commands. The host appears as player 0 and the client as Player #1.
 */
using System.Text.RegularExpressions;
using PoisonMysteryPizza;
using Xunit;

namespace Tests
{
    /// <summary>Jobs that need two peers: the example as host and as client, two processes.</summary>
    public class NetworkTests
    {
        /// <summary>
        /// Pulls the value printed for item 1; if no such line exists the group is empty and
        /// int.Parse throws, which fails the test.
        /// </summary>
        private static int Value(string status) => int.Parse(Regex.Match(status, @"item 1 Poison mystery pizza: value (\d+)").Groups[1].Value);

        [Fact]
        public void ClientEatsABoughtPizzaValuedByTheHost()
        {
            int port = Peer.FreePort();
            // The host rolls Poison with values from 30 to 40, while the client alone would roll
            // Heal, so poison on the client shows that the host's roll and value are used.
            using var host = new Peer("host", port, Peer.Config(PizzaEffect.Poison, "[Item]", "MinValue = 30", "MaxValue = 40"));
            using var client = new Peer("join", port, Peer.Config(PizzaEffect.Heal));
            host.Send("buy");
            // The value is set where the pizza was bought, yet it must reach the client within two
            // seconds.
            Assert.InRange(Value(client.Status("wait 2")), 30, 40);

            client.Send("grab");
            string mine = client.Status("eat", "wait 0.5");
            // Eating leaves the client at health 50 at its spot, the notice shows on the eater,
            // and the item is gone.
            Assert.Contains("Player #1 (local): pos (3.00, 0.00, 0.00) scale 1.00 health 50 ", mine);
            Assert.Contains("hud \"You took 50% damage\"", mine);
            Assert.DoesNotContain("item 1", mine);
            // The host sees the same health and the item gone, but no notice.
            string theirs = host.Status("wait 0.5");
            Assert.Contains("Player #1: pos (3.00, 0.00, 0.00) scale 1.00 health 50 ", theirs);
            Assert.DoesNotContain("item 1", theirs);
            Assert.DoesNotContain("hud", theirs);
        }

        [Fact]
        public void ShrunkClientIsStompedByTheHostAndEveryPeerSeesTheBlood()
        {
            int port = Peer.FreePort();
            using var host = new Peer("host", port, Peer.Config(PizzaEffect.Shrink));
            // The client's half-second stomp grace lets the stomp land inside the later 1.5-second
            // wait.
            using var client = new Peer("join", port, Peer.Config(PizzaEffect.Heal, "[Tiny]", "StompGraceSeconds = 0.5"));
            host.Send("buy");
            host.Send("walk 3 1");
            // The client waits out the host's walk, then grabs; shrinking to 0.10 keeps it at (3,
            // 0, 0).
            client.Status("wait 1.5", "grab");
            Assert.Contains("(local): pos (3.00, 0.00, 0.00) scale 0.10", client.Status("eat", "wait 1"));

            // Walking the host back across the shrunk client kills it, and both peers must show
            // the bloody body and a nonzero blood count.
            host.Send("walk 3 -2");
            string mine = client.Status("wait 1.5");
            Assert.Contains("health 0 dead True", mine);
            Assert.Contains("body of Player #1: bloody True", mine);
            Assert.Matches(@"blood [1-9]", mine);
            string theirs = host.Status("wait 0.3");
            Assert.Contains("body of Player #1: bloody True", theirs);
            Assert.Matches(@"blood [1-9]", theirs);
        }

        [Fact]
        public void LateJoinerShrinksWhoIsAlreadyShrunk()
        {
            int port = Peer.FreePort();
            // Only the host exists while it shrinks to 0.25.
            using var host = new Peer("host", port, Peer.Config(PizzaEffect.Shrink, "[Effects]", "ShrinkScale = 0.25"));
            host.Send("buy");
            host.Status("wait 0.2", "grab", "eat");
            // The client connects after the eat, so the 0.25 scale it reports for the host was
            // already in force before it joined.
            using var client = new Peer("join", port, Peer.Config(PizzaEffect.Heal));
            Assert.Contains("player 0 Host: pos (0.00, 0.00, 0.00) scale 0.25", client.Status("wait 0.3"));
        }

        [Fact]
        public void MimicOfAClientIsLinkedOnEveryPeer()
        {
            int port = Peer.FreePort();
            using var host = new Peer("host", port, Peer.Config(PizzaEffect.Mimic));
            using var client = new Peer("join", port, Peer.Config(PizzaEffect.Heal));
            host.Send("buy");
            host.Send("walk 5 0");
            client.Status("wait 1.5", "grab");
            // A mimic kills the eater, leaving a body that is neither bloody nor shown, and spawns
            // a masked enemy tied to Player #1, outside, with mask 4 or 5, at the eater's spot;
            // the host must report the same link.
            string mine = client.Status("eat", "wait 1");
            Assert.Contains("dead True", mine);
            Assert.Contains("body of Player #1: bloody False shown False", mine);
            Assert.Matches(@"enemy \d+ masked: mimics Player #1 suit 0 outside True mask [45] pos \(3\.00, 0\.00, 0\.00\)", mine);
            Assert.Matches(@"enemy \d+ masked: mimics Player #1 suit 0 outside True mask [45]", host.Status("wait 0.3"));
        }
    }
}
