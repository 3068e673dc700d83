/*
 * Tests the network layer in three ways. Fetch is compared field by field against the realm.json
 * file in the stubs folder. ParseStatus is given hand-built status dictionaries against a fixed
 * UTC clock. CheckLogin is run against the login form in the stubs folder, before and after edits
 * to it. The sign-in test rewrites that shared file on disk, so it puts the original text back in
 * a finally block.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Xunit;

namespace SeltaLor
{
    /// <summary>
    /// The realm status and the sign-in check, against the stand-in game servers (stubs/start).
    /// </summary>
    public class NetworkTests
    {
        [Fact]
        public void Fetch_reads_the_realm_and_the_sign_in_form()
        {
            // The expected values come from the same realm.json the servers answer with, so
            // editing that file changes what Fetch must return.
            var realm = (Dictionary<string, object>)Support.Json(Path.Combine(Support.Repository, "stubs", "realm.json"));
            var snapshot = Network.Fetch();
            // Checked first, so a failed fetch reports its reason before any field mismatch.
            Assert.Equal("", snapshot.Diagnostic);
            Assert.Equal(realm["state"], snapshot.State);
            Assert.Equal(realm["online"], snapshot.Players);
            Assert.Equal(realm["capacity"], snapshot.Capacity);
            // Both flags must hold: the TLS check has to have run and also passed.
            Assert.True(snapshot.TlsChecked && snapshot.TlsReady);
        }

        [Fact]
        public void Status_counts_only_a_fresh_answer_for_this_build()
        {
            var now = new DateTime(2026, 12, 13, 12, 0, 0, DateTimeKind.Utc);
            // parse sets updatedAt to age seconds before now, written as UTC with a Z suffix, and
            // parses against that same now, so freshness depends only on age.
            Func<string, object, object, string, double, RealmSnapshot> parse = (state, online, capacity, build, age) =>
                Network.ParseStatus(new Dictionary<string, object> { { "state", state }, { "online", online }, { "capacity", capacity }, { "build", build },
                    { "updatedAt", now.AddSeconds(-age).ToString("yyyy-MM-ddTHH:mm:ssZ") } }, now);
            var fresh = parse("online", 7, 100, Config.ClientVersion, 5);
            Assert.Equal("online", fresh.State);
            Assert.Equal(7, fresh.Players);
            // An age of 50 gives "unknown" while an age of 5 passes, and -20 (a timestamp 20
            // seconds ahead of now) also gives "unknown".
            Assert.Equal("unknown", parse("online", 7, 100, Config.ClientVersion, 50).State);
            Assert.Equal("unknown", parse("online", 7, 100, Config.ClientVersion, -20).State);
            // A different build, a null player count, zero capacity or a state other than online
            // or offline each turns the state into "unknown".
            Assert.Equal("unknown", parse("online", 7, 100, "1.60.1.70449", 0).State);
            Assert.Equal("unknown", parse("online", null, 100, Config.ClientVersion, 0).State);
            Assert.Equal("unknown", parse("online", 7, 0, Config.ClientVersion, 0).State);
            Assert.Equal("unknown", parse("maintenance", 7, 100, Config.ClientVersion, 0).State);
            // offline keeps its state, but Players becomes null even though 7 was sent.
            var offline = parse("offline", 7, 100, Config.ClientVersion, 0);
            Assert.Equal("offline", offline.State);
            Assert.Null(offline.Players);
        }

        [Fact]
        public void Sign_in_needs_the_exact_srp_address_and_both_inputs()
        {
            string form = Path.Combine(Support.Repository, "stubs", "login.json");
            string original = File.ReadAllText(form);
            try
            {
                // The untouched form must pass first, so each later failure comes from the single
                // edit made before it.
                Assert.True(Network.CheckLogin());
                // Each write starts again from original, so only one change is on disk at a time.
                File.WriteAllText(form, original.Replace("login/srp/", "login/srp2/"));
                Assert.False(Network.CheckLogin());
                // Renaming the password field removes one of the two required inputs.
                File.WriteAllText(form, original.Replace("\"password\"", "\"pin\""));
                Assert.False(Network.CheckLogin());
            }
            finally { File.WriteAllText(form, original); }
        }
    }
}
