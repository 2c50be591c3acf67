/*
 * Unit tests for pure rule code with no HTTP. Each class builds small inputs inline and checks one
 * rule per test, with InlineData rows walking the edge cases: null maps, empty rosters, zero
 * limits, blank ids and malformed JSON. The covered areas are permission resolution from a key map
 * plus settings, choosing the active or joined-team account, and the token-wall call to action.
 * They also cover node-definition field parsing with its options and roles, library filter
 * queries, media kind and extension guessing, and tool tag grouping.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using MelvoVo.PluginCore.Api;
using MelvoVo.PluginCore.Auth;
using MelvoVo.PluginCore.Models;
using MelvoVo.PluginCore.TokenWall;
using Xunit;

namespace MelvoVo.Tests.Core
{
    /// <summary>
    /// PluginPermissions.Resolve takes a permission-key map, optional settings, the granted plugin
    /// kinds and the caller's kind. These tests check the flags, limits and blocking rules of the
    /// result.
    /// </summary>
    public class PermissionRulesTests
    {
        /// <summary>
        /// Every named key maps to true; keys not named are absent from the map rather than false.
        /// </summary>
        private static Dictionary<string, bool> Perms(params string[] on) => on.ToDictionary(k => k, _ => true);

        /// <summary>
        /// Every limit is filled in here, but each one only takes effect when its permission key
        /// (NUM_RESULTS_LIMIT, TOKEN_LIMIT, TOKEN_COOLDOWN or BLOCK_TOOLS) is on. In ToolTags, only
        /// "tag-on" blocks.
        /// </summary>
        private static PermissionSettings AllSettings() => new PermissionSettings
        {
            NumResultsLimitSettings = new NumResultsLimitSettings { Max = 3 },
            TokenLimitSettings = new TokenLimitSettings { Max = 50 },
            TokenCooldownSettings = new TokenCooldownSettings { Tokens = 10, TimeBucket = "DAY" },
            RestrictNodeDefTagsSettings = new RestrictNodeDefTagsSettings
            {
                NodeDefIds = new List<string> { "tool-x" },
                ToolTags = new Dictionary<string, bool> { ["tag-on"] = true, ["tag-off"] = false },
            },
        };

        /// <summary>
        /// Kinds arrive as a comma list split into an array, and "*" grants any kind. A null caller
        /// kind skips the gate, so the plug-in stays enabled even with no kinds listed. Ready is
        /// true in every row because a map was given.
        /// </summary>
        [Theory]
        [InlineData("Rhino", "Rhino", true)]      // kind listed
        [InlineData("Other,*", "Rhino", true)]    // wildcard grant
        [InlineData("Other", "Rhino", false)]     // kind not granted
        [InlineData(null, "Rhino", false)]        // no kinds at all
        [InlineData(null, null, true)]            // caller does not gate on a kind
        public void PluginEnabled_follows_the_granted_kinds(string? kinds, string? kind, bool enabled)
        {
            var r = PluginPermissions.Resolve(Perms("USE_PLUGINS"), null, kinds?.Split(','), kind);
            Assert.True(r.Ready);
            Assert.Equal(enabled, r.PluginEnabled);
        }

        [Fact]
        public void Null_map_or_missing_account_is_denied()
        {
            // The cast selects the map overload. A null map gives a result that is not Ready and
            // denies everything, even with a wildcard kind and full settings.
            var fromMap = PluginPermissions.Resolve((IReadOnlyDictionary<string, bool>)null, AllSettings(), new[] { "*" }, "Rhino");
            // "team-2" is not in the roster, so ResolveActive finds no account and denies just as
            // the null map does.
            var fromRoster = PluginPermissions.ResolveActive(
                new[] { new AccountSnapshot { Id = "team-1", Permissions = Perms("USE_PLUGINS", "GENERATE") } }, "team-2");
            foreach (var r in new[] { fromMap, fromRoster })
            {
                Assert.False(r.Ready);
                Assert.False(r.PluginEnabled);
                Assert.False(r.CanGenerate);
            }
        }

        [Fact]
        public void ResolveActive_picks_the_selected_account_case_insensitively()
        {
            var accounts = new[]
            {
                new AccountSnapshot { Id = "personal", Permissions = Perms() },
                new AccountSnapshot { Id = "Team-1", Permissions = Perms("GENERATE", "BATCH_GENERATION") },
            };
            // "Team-1" matches the selection "team-1" despite the case difference. CanViewBalance
            // stays false because that account's map holds only GENERATE and BATCH_GENERATION.
            var r = PluginPermissions.ResolveActive(accounts, "team-1");
            Assert.True(r.CanGenerate);
            Assert.True(r.CanBatch);
            Assert.False(r.CanViewBalance);
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void Limit_settings_only_count_when_their_key_is_on(bool keysOn)
        {
            // When the keys are off, the map holds only GENERATE, so every limit must read null
            // and nothing is blocked, even though the settings ask for limits.
            var perms = keysOn ? Perms("NUM_RESULTS_LIMIT", "TOKEN_LIMIT", "TOKEN_COOLDOWN", "BLOCK_TOOLS") : Perms("GENERATE");
            var r = PluginPermissions.Resolve(perms, AllSettings());
            Assert.Equal(keysOn ? 3 : (int?)null, r.NumResultsLimit);
            Assert.Equal(keysOn ? 50 : (int?)null, r.TokenLimit?.Max);
            Assert.Equal(keysOn ? 10 : (int?)null, r.TokenCooldown?.Tokens);
            // With no tags, "tool-x" can only be blocked through its id in NodeDefIds.
            Assert.Equal(keysOn, r.IsToolBlocked("tool-x", (IEnumerable<string>)null));
            // "tool-y" is not listed by id, so this checks blocking through a tag whose ToolTags
            // value is true.
            Assert.Equal(keysOn, r.IsToolBlocked("tool-y", new[] { "tag-on" }));
        }

        [Fact]
        public void Num_results_limit_of_zero_means_no_limit()
        {
            var settings = AllSettings();
            // A Max of 0 is read as no limit rather than a limit of zero, so NumResultsLimit is
            // null even with its key on.
            settings.NumResultsLimitSettings.Max = 0;
            Assert.Null(PluginPermissions.Resolve(Perms("NUM_RESULTS_LIMIT"), settings).NumResultsLimit);
        }

        [Theory]
        [InlineData("tool-x", null, true)]              // blocked by id
        [InlineData("tool-y", "tag-off,tag-on", true)]  // blocked by a tag set to true
        [InlineData("tool-y", "tag-off,other", false)]  // a tag set to false or unknown does not block
        [InlineData(null, null, false)]
        public void IsToolBlocked_by_id_or_tag(string? id, string? tags, bool blocked)
        {
            var r = PluginPermissions.Resolve(Perms("BLOCK_TOOLS"), AllSettings());
            // Tags become ToolTag objects to use that overload. A null tags string gives a null
            // list, so the last row, with a null id and no tags, must not block.
            var tagObjects = tags?.Split(',').Select(t => new ToolTag { Id = t }).ToList();
            Assert.Equal(blocked, r.IsToolBlocked(id, tagObjects));
        }

        /// <summary>
        /// Trace of the first row: "video" is 80, "image" is 20 and "none" has no entry, so the
        /// smallest positive match, 20, wins over Max 50. With no tags the result falls back to Max
        /// 50, and with only "none" and Max 0 there is no max at all.
        /// </summary>
        [Theory]
        [InlineData("video,image,none", 50, 20)]  // smallest positive catalog max among the tool's tags
        [InlineData(null, 50, 50)]
        [InlineData("none", 0, null)]             // neither -> no max
        public void TokenLimitMaxFor_prefers_catalog_then_max(string? tags, int max, int? expected)
        {
            var settings = new PermissionSettings
            {
                TokenLimitSettings = new TokenLimitSettings
                {
                    Max = max,
                    MediaToolTagMaxes = new Dictionary<string, int> { ["video"] = 80, ["image"] = 20, ["zero"] = 0 },
                },
            };
            var r = PluginPermissions.Resolve(Perms("TOKEN_LIMIT"), settings);
            // This overload takes ToolTag objects; the test below passes plain tag-id strings.
            Assert.Equal(expected, r.TokenLimitMaxFor(tags?.Split(',').Select(t => new ToolTag { Id = t })));
        }

        [Fact]
        public void TokenLimitMaxFor_is_null_without_a_token_limit()
        {
            // The map lacks TOKEN_LIMIT, so there is no token limit and the result is null even
            // for a tag with a configured max.
            var r = PluginPermissions.Resolve(Perms("GENERATE"), AllSettings());
            Assert.Null(r.TokenLimitMaxFor(new[] { "video" }));
        }
    }

    public class AccountSelectionTests
    {
        /// <summary>
        /// Kind defaults to "TEAM"; the joined-team test passes it from "id:KIND" roster entries.
        /// </summary>
        private static AccountSnapshot Acc(string id, string kind = "TEAM") => new AccountSnapshot { Id = id, Kind = kind };

        /// <summary>
        /// Fallback order: the previous id if the roster still holds it, matched ignoring case and
        /// returned as given; otherwise "personal"; otherwise the first account. An empty roster
        /// still yields "personal".
        /// </summary>
        [Theory]
        [InlineData("personal,team-1", "TEAM-1", "TEAM-1")]  // previous survived the roster
        [InlineData("team-1,personal", "gone", "personal")]  // else Personal
        [InlineData("team-2,team-1", null, "team-2")]         // else the first account
        [InlineData("", "team-1", "personal")]                // empty roster
        public void ResolveActiveAccountId(string ids, string? previous, string expected)
        {
            // RemoveEmptyEntries makes "" an empty roster instead of one account with an empty id.
            var accounts = ids.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(i => Acc(i)).ToList();
            Assert.Equal(expected, AccountSelection.ResolveActiveAccountId(accounts, previous));
        }

        /// <summary>
        /// An id comes back only when there is exactly one non-blank joined team, it is in the
        /// roster, and the roster holds no other TEAM account. In the fourth row, "t2" being
        /// present makes "t1" ambiguous, so the result is null.
        /// </summary>
        [Theory]
        [InlineData("t1", "personal:PERSONAL,t1:TEAM", "t1")]         // exactly one joined team, in roster, no other team
        [InlineData("t1,t2", "personal:PERSONAL,t1:TEAM,t2:TEAM", null)] // more than one joined
        [InlineData("t9", "personal:PERSONAL,t1:TEAM", null)]         // joined team not in the roster
        [InlineData("t1", "personal:PERSONAL,t1:TEAM,t2:TEAM", null)] // another team makes it ambiguous
        [InlineData(" ", "personal:PERSONAL", null)]                   // blank team id
        public void ResolveJoinedTeamEntryAccountId(string joined, string roster, string? expected)
        {
            var teams = joined.Split(',').Select(t => new JoinedTeam { TeamId = t }).ToList();
            // Each roster entry is "id:KIND", split into the account id and its kind.
            var accounts = roster.Split(',').Select(a => a.Split(':')).Select(p => Acc(p[0], p[1])).ToList();
            Assert.Equal(expected, AccountSelection.ResolveJoinedTeamEntryAccountId(teams, accounts));
        }
    }

    public class TokenWallCtaResolverTests
    {
        /// <summary>
        /// Both rows get "verify": an unverified email wins whatever the block code is, including
        /// none.
        /// </summary>
        [Theory]
        [InlineData(false, null)]
        [InlineData(true, "EMAIL_NOT_VERIFIED")]
        public void Unverified_email_gets_verify(bool verified, string? code)
        {
            // The Surface value is what appears as the surface query value of the verify link.
            var cta = TokenWallCtaResolver.Resolve(new TokenWallInput { EmailVerified = verified, BlockCode = code, Surface = "rhino" });
            Assert.Equal("verify", cta.Variant);
            Assert.Equal("https://app.melvovo.com/email-verification?surface=rhino", cta.Primary.Url);
        }

        /// <summary>
        /// With a top-up amount, the secondary label shows it with digit grouping. Without one,
        /// there is no secondary action at all.
        /// </summary>
        [Theory]
        [InlineData(1000L, "One-time top-up: 1,000 tokens (does not roll over)")]
        [InlineData(null, null)]
        public void Personal_depleted_gets_tokens_with_optional_top_up(long? topUp, string? secondaryLabel)
        {
            var cta = TokenWallCtaResolver.Resolve(new TokenWallInput
            {
                EmailVerified = true, BlockCode = "INSUFFICIENT_BALANCE", AccountKind = "personal", TopUpTokens = topUp,
            });
            Assert.Equal("get_tokens", cta.Variant);
            Assert.Equal("https://app.melvovo.com/runnit/subscriptions?surface=plugin", cta.Primary.Url);
            Assert.Equal(secondaryLabel, cta.Secondary?.Label);
            if (secondaryLabel != null)
                Assert.Equal("https://app.melvovo.com/go-to-payment?checkoutAction=runnitsEarlyTopUp&surface=plugin", cta.Secondary.Url);
        }

        [Fact]
        public void Team_depleted_has_no_action()
        {
            // An account kind other than personal, here "TEAM", gives team_depleted with neither a
            // primary nor a secondary action.
            var cta = TokenWallCtaResolver.Resolve(new TokenWallInput { EmailVerified = true, BlockCode = "INSUFFICIENT_BALANCE", AccountKind = "TEAM" });
            Assert.Equal("team_depleted", cta.Variant);
            Assert.Null(cta.Primary);
            Assert.Null(cta.Secondary);
        }

        [Fact]
        public void Unknown_code_or_no_input_gives_no_cta()
        {
            // An unhandled block code or a null input gives null rather than an empty call to
            // action.
            Assert.Null(TokenWallCtaResolver.Resolve(new TokenWallInput { EmailVerified = true, BlockCode = "RATE_LIMITED" }));
            Assert.Null(TokenWallCtaResolver.Resolve(null));
        }
    }

    public class NodeDefTests
    {
        /// <summary>
        /// Fixtures are written with single quotes and swapped to double quotes before parsing, so
        /// no fixture string can contain an apostrophe.
        /// </summary>
        private static JsonElement Json(string json) => JsonDocument.Parse(json.Replace('\'', '"')).RootElement;

        /// <summary>
        /// The top level holds prompt, a collapsed "Settings" group (containing size and a nested
        /// "Inner" group), image, steps, and one non-object entry. Inner has a required given as
        /// the string "true" and a field with an empty key.
        /// </summary>
        private const string Fields = @"[
          {'fieldKey':'prompt','type':'PROMPT','label':'Prompt','required':true},
          {'isGroup':true,'label':'Settings','subheader':'More','display':{'collapsed':true},'fields':[
            {'fieldKey':'size','type':'WIDTH_HEIGHT','defaultValue':{'width':1024,'height':768}},
            {'isGroup':true,'label':'Inner','fields':[
              {'fieldKey':'style','type':'SELECT','required':true,'defaultValue':'a'},
              {'fieldKey':'images','type':'IMGS'},
              {'fieldKey':'seed','type':'NUMBER','required':'true'},
              {'fieldKey':'','type':'TEXT','required':true}]}]},
          {'fieldKey':'image','type':'IMG','required':true},
          {'fieldKey':'steps','type':'NUMBER','required':true},
          'not-an-object']";

        [Fact]
        public void Parser_keeps_groups_and_flattens_leaves_in_order()
        {
            // Four top-level nodes means the trailing string entry was dropped while the group was
            // kept as a single node.
            var tree = NodeDefParser.ParseFields(Json(Fields));
            Assert.Equal(4, tree.Count);
            var group = tree[1];
            Assert.True(group.IsGroup);
            Assert.Equal("More", group.Subheader);
            Assert.True(group.Display.GetProperty("collapsed").GetBoolean());

            var flat = NodeDefParser.FlattenFields(tree);
            // Flattening walks groups depth-first, emits leaves in document order and drops the
            // group nodes themselves; the empty-key field is kept.
            Assert.Equal(new[] { "prompt", "size", "style", "images", "seed", "", "image", "steps" }, flat.Select(f => f.FieldKey));
            Assert.All(flat, f => Assert.False(f.IsGroup));
            // required only when it is JSON true
            Assert.Equal(new[] { true, false, true, false, false, true, true, true }, flat.Select(f => f.Required));
            // flat[1] is "size", whose default stays a raw JSON object.
            Assert.Equal(768, flat[1].DefaultValue.GetProperty("height").GetInt32());
            Assert.Equal("a", flat[2].DefaultValue.GetString());
            // "prompt" has no defaultValue, so it reads as Undefined rather than as a JSON null.
            Assert.Equal(JsonValueKind.Undefined, flat[0].DefaultValue.ValueKind);
        }

        [Fact]
        public void Roles_are_found_by_type_and_required_dynamic_keys_skip_special_types()
        {
            // Roles come from field types: PROMPT, WIDTH_HEIGHT, and the first IMG or IMGS in
            // flattened order. That is why "images", nested inside Inner, is picked over the
            // top-level "image".
            var roles = ToolFieldRoles.Resolve(new NodeDefModel(Json("{'id':'t','fields':" + Fields + "}")));
            Assert.Equal("prompt", roles.PromptFieldKey);
            Assert.Equal("size", roles.SizeFieldKey);
            Assert.Equal("images", roles.MediaFieldKey); // first IMG/IMGS in document order
            Assert.Equal("IMGS", roles.MediaFieldType);
            // Of the required leaves, prompt (PROMPT) and image (IMG) are left out as role types,
            // and the empty-key field is left out too. "seed" was never required because its value
            // is a string, which leaves "style" and "steps".
            Assert.Equal(new[] { "style", "steps" }, roles.RequiredDynamicFieldKeys);
        }

        [Fact]
        public void FieldOptions_probes_presentation_keys_for_options()
        {
            // 'text' is an object without options, so 'radio' is the one read.
            var options = FieldOptions.Parse(Json("{'text':{'multiline':true},'radio':{'options':[{'text':'Soft','value':'s'},{'value':'h'}]}}"));
            // The second option has no text, so Text comes back empty while its value is kept.
            Assert.Equal(new[] { "Soft|s", "|h" }, options.Select(o => o.Text + "|" + o.Value));
            // Options given as an object rather than an array, or a root that is an array, yield
            // no options.
            Assert.Empty(FieldOptions.Parse(Json("{'image':{'options':{}}}")));
            Assert.Empty(FieldOptions.Parse(Json("[]")));
        }

        [Fact]
        public void WidthHeight_parse_skips_unreadable_options()
        {
            // Of the six entries, only two are readable. The first is complete, and the second
            // gives its sizes as numeric strings. The rest are dropped: a zero width, a missing
            // height, a non-numeric width and a bare number.
            var options = WidthHeightOptions.Parse(Json(@"{'select':{'options':[
                {'width':1024,'height':1024,'text':'Square','value':'sq'},
                {'width':'768','height':'1344'},
                {'width':0,'height':512},
                {'width':512},
                {'width':'wide','height':512},
                7]}}"));
            // Missing text and value read as empty strings.
            Assert.Equal(new[] { "1024x1024|Square|sq", "768x1344||" }, options.Select(o => $"{o.Width}x{o.Height}|{o.Text}|{o.Value}"));
            Assert.Empty(WidthHeightOptions.Parse(Json("{'select':{}}")));
        }

        /// <summary>
        /// The aspect ratios are 1, 1.75, 1 and about 0.57, so two entries tie on a square aspect.
        /// </summary>
        private static readonly WidthHeightOption[] Sizes =
        {
            new WidthHeightOption(512, 512, "", "s"),
            new WidthHeightOption(1344, 768, "", "w"),
            new WidthHeightOption(1024, 1024, "", "l"),
            new WidthHeightOption(768, 1344, "", "p"),
        };

        [Theory]
        [InlineData(1600, 900, "w")]   // aspect decides (16:9 ~ 1.75)
        [InlineData(1000, 1000, "l")]  // aspect tie -> closest pixel size, though listed after 512
        public void BestMatch_by_aspect_then_size(int w, int h, string expected)
        {
            // Trace: 1600/900 is about 1.78, closest to "w" at 1.75. For 1000x1000, "s" and "l"
            // tie on aspect and 1024x1024 is nearer in pixels, so "l" wins despite being listed
            // after 512.
            Assert.Equal(expected, WidthHeightOptions.BestMatch(Sizes, w, h).Value);
        }

        [Fact]
        public void BestMatch_is_null_without_options_or_size()
        {
            // An empty list, or a zero or negative width or height, gives null rather than a
            // guess.
            Assert.Null(WidthHeightOptions.BestMatch(Array.Empty<WidthHeightOption>(), 100, 100));
            Assert.Null(WidthHeightOptions.BestMatch(Sizes, 0, 100));
            Assert.Null(WidthHeightOptions.BestMatch(Sizes, 100, -1));
        }
    }

    public class LibraryAndMediaTests
    {
        [Fact]
        public void ToQuery_omits_unset_filters()
        {
            // Blank or empty strings, a false Favorited and zero days all count as unset, so no
            // pair is sent and nothing counts as active.
            var f = new LibraryFilters { ToolId = " ", AspectRatio = "", Favorited = false, WithinDays = 0 };
            Assert.Empty(f.ToQuery());
            Assert.Equal(0, f.ActiveCount);
            Assert.False(f.IsActive);
        }

        [Fact]
        public void ToQuery_sends_every_set_filter_and_a_start_from_the_window()
        {
            var f = new LibraryFilters
            {
                ToolId = "tool", AspectRatio = "16:9", Resolution = "2K", ModelFamilyToolTagId = "fam",
                MediaToolTagId = "med", Favorited = true, WithinDays = 7,
            };
            // A fixed "now" makes start_utc checkable: it is now minus WithinDays days, written to
            // the second with a Z suffix.
            var now = new DateTime(2024, 3, 10, 12, 30, 5, DateTimeKind.Utc);
            Assert.Equal(
                new[]
                {
                    "tool_id=tool", "aspect_ratio=16:9", "resolution=2K", "model_family_tool_tag_id=fam",
                    "media_tool_tag_id=med", "favorited=true", "start_utc=2024-03-03T12:30:05Z",
                },
                f.ToQuery(now).Select(p => p.Key + "=" + p.Value));
            // Every set filter counts once, and the time window counts as one of the seven.
            Assert.Equal(7, f.ActiveCount);
        }

        [Fact]
        public void Clone_is_equal_and_independent()
        {
            var f = new LibraryFilters { ToolId = "tool", Favorited = true, WithinDays = 30 };
            // Changing the copy's WithinDays must leave the original at 30, which shows the two do
            // not share state.
            var copy = f.Clone();
            Assert.NotSame(f, copy);
            Assert.True(f.Equals(copy));
            Assert.Equal(f.GetHashCode(), copy.GetHashCode());

            copy.WithinDays = 7;
            Assert.False(f.Equals(copy));
            Assert.Equal(30, f.WithinDays);
            Assert.False(f.Equals(new LibraryFilters { ToolId = "TOOL", Favorited = true, WithinDays = 30 })); // ordinal
            Assert.False(f.Equals((object)null));
        }

        [Theory]
        [InlineData("IMG", "video/mp4", MediaKind.Image)]          // type wins over MIME
        [InlineData("", "video/mp4; codecs=avc1", MediaKind.Video)] // MIME with parameters
        [InlineData("UNKNOWN", "image/webp", MediaKind.Image)]
        [InlineData(null, "application/octet-stream", MediaKind.Asset3D)]
        [InlineData(null, "text/plain", MediaKind.Other)]
        [InlineData(null, null, MediaKind.Other)]
        public void KindFor_by_type_then_mime(string? type, string? mime, MediaKind expected)
        {
            // A known type decides on its own, so "IMG" beats a video MIME. Otherwise the MIME
            // decides with its parameters ignored: application/octet-stream maps to Asset3D, and
            // anything unrecognised or missing maps to Other.
            Assert.Equal(expected, MediaKinds.KindFor(type, mime));
        }

        [Theory]
        [InlineData("image/jpeg; charset=x", "https://x/a.png", ".jpg")]        // MIME first
        [InlineData("application/x-unknown", "https://x/dir.v2/a.GLB?sig=a.b", ".glb")] // URL suffix, query stripped
        [InlineData(null, "https://x/a.obj#frag", ".obj")]
        [InlineData(null, "https://x/dir.v2/file?name=a.png", ".bin")]          // no suffix on the file name
        [InlineData(null, "https://x/a.toolongext", ".bin")]
        [InlineData(null, null, ".bin")]
        public void ExtensionFor_mime_then_url_then_bin(string? mime, string? url, string expected)
        {
            // The MIME is tried first (image/jpeg maps to ".jpg"). Failing that, the suffix of the
            // URL path's last segment is used, lowercased, with query and fragment stripped and
            // dots in directory names ignored. No suffix, an overlong one or no input gives
            // ".bin".
            Assert.Equal(expected, MediaKinds.ExtensionFor(mime, url));
        }

        [Fact]
        public void ToolTag_display_name_is_label_else_id()
        {
            // The label is trimmed; a blank label falls back to the id, and a null tag gives an
            // empty string.
            Assert.Equal("Flux", ToolTagTypes.DisplayName(new ToolTag { Id = "f", Label = " Flux " }));
            Assert.Equal("f", ToolTagTypes.DisplayName(new ToolTag { Id = "f", Label = " " }));
            Assert.Equal("", ToolTagTypes.DisplayName(null));
        }

        [Fact]
        public void GroupByType_drops_untyped_and_groups_by_type_in_display_order()
        {
            // Types are matched trimmed and ignoring case, so "media" and "MEDIA " land in one
            // group. A blank type, a null id or a null tag is dropped, and each group comes out as
            // img before vid and flux before sdxl.
            var groups = ToolTagTypes.GroupByType(new[]
            {
                new ToolTag { Id = "vid", Type = "media", Label = "Video" },
                new ToolTag { Id = "sdxl", Type = ToolTagTypes.ModelFamily, Label = "SDXL" },
                new ToolTag { Id = "img", Type = "MEDIA ", Label = "image" },
                new ToolTag { Id = "flux", Type = ToolTagTypes.ModelFamily, Label = "Flux" },
                new ToolTag { Id = "loose", Type = " " },
                new ToolTag { Id = null, Type = "MEDIA", Label = "No id" },
                null,
            });
            Assert.Equal(new[] { ToolTagTypes.Media, ToolTagTypes.ModelFamily }, groups.Keys.OrderBy(k => k));
            Assert.Equal(new[] { "img", "vid" }, groups["media"].Select(t => t.Id));
            Assert.Equal(new[] { "flux", "sdxl" }, groups[ToolTagTypes.ModelFamily].Select(t => t.Id));
        }
    }
}
