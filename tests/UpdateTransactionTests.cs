/*
 * Exercises the static UpdateTransaction type by reaching its private static fields and methods
 * through reflection. Each test instance builds its own temporary tree: a root holding an old
 * build, and an assets folder with manifests, blobs, a base profile and a serialized plan whose
 * hash becomes ExpectedPlanSha. The constructor seeds the shared static state, Begin runs the
 * steps before the first write, and tests then call ApplyOperation, Rollback, VerifyTree and
 * similar methods in Apply's order. Two tests also launch the built program as a separate process
 * to check its exit code and error log, and Dispose removes the whole tree.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;
using Xunit;

/// <summary>
/// The plan pin keeps a made-up patch out of LoadPlan, so the transaction tests set by reflection
/// the state that SelectPlan and LoadPlan leave, then call the steps that Apply calls after them.
/// The class under test is static, so these tests share one class and never run in parallel.
/// </summary>
public sealed class UpdateTransactionTests : IDisposable
{
    /// <summary>
    /// The type is found by name in the assembly that defines Spec, and every Get, Set and Call
    /// goes through it.
    /// </summary>
    private static readonly Type Program = typeof(Spec).Assembly.GetType("UpdateTransaction");
    /// <summary>
    /// These relative paths are read from the program's own static fields, so the fixtures follow
    /// whatever paths it uses.
    /// </summary>
    private static readonly string Profile = (string)Get("Profile"), Auxiliary = (string)Get("Auxiliary"), Mcm = (string)Get("Mcm");
    /// <summary>
    /// A new GUID folder per test instance keeps each test's files apart.
    /// </summary>
    private readonly string temp = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
    private readonly string root, assets, journal, mods, profile, replaced, deleted, added;
    private readonly Spec plan;

    public UpdateTransactionTests()
    {
        root = Path.Combine(temp, "root");
        assets = Path.Combine(temp, "assets");
        journal = Path.Combine(temp, "journal", "journal.json");
        // The compatibility mod's folder and its parent, the mods folder, come from the Mcm path.
        string mod = Mcm.Substring(0, Mcm.IndexOf("/gamedata/"));
        // Cutting after the last slash keeps the trailing '/', so for a mod folder "a/b/c" the
        // mods folder is "a/b/" and mods + "mod0" is a sibling of it.
        mods = mod.Substring(0, mod.LastIndexOf('/') + 1);
        replaced = mod + "/gamedata/scripts/replaced.script";
        deleted = mod + "/gamedata/scripts/deleted.script";
        added = mod + "/gamedata/scripts/added.script";
        // The profile disables one entry, adds a separator and then enables each generated mod,
        // and each enabled mod gets a folder under mods, which the missing-mod check in
        // VerifyTreeChecksHashesAndTheActiveProfile depends on.
        StringBuilder text = new StringBuilder("-disabled\n+tools_separator\n");
        for (int i = 0; i < 654; i++)
        {
            text.Append("+mod" + i + "\n");
            Directory.CreateDirectory(Full(mods + "mod" + i));
        }
        profile = text.ToString();
        // Each row's hash is the one Put returns for the file it just wrote into root, so the old
        // tree matches oldManifest exactly; the deleted script exists only there.
        string oldManifest = Row(Profile, Put(root, Profile, profile)) + Row(replaced, Put(root, replaced, "old")) +
                             Row(deleted, Put(root, deleted, "deleted"));
        // Blob writes each new content into assets/blobs under its own hash, so these rows name
        // files the operations can copy from.
        string newManifest = Row(Profile, Sha(profile)) + Row(replaced, Blob("new")) + Row(added, Blob("added"));
        // The base id is the hash of the old manifest as written to root; the next id hashes the
        // new manifest, which is also SHA256SUMS.txt's planned new content.
        string baseId = Put(root, "SHA256SUMS.txt", oldManifest), nextId = Sha(newManifest);
        string sources = Path.Combine(assets, "sources", baseId);
        Put(sources, "base-manifest.tsv", oldManifest);
        Put(assets, "next-manifest.tsv", newManifest);
        Put(assets, "base-profile.txt", profile);
        // Operations run in list order: replace, delete, add, the auxiliary file, the checksum
        // file, and the marker last; the added script has no old hash and the deleted one no new
        // text.
        plan = new Spec
        {
            base_build_id = baseId, next_build_id = nextId, base_version = "0.7.3.0", next_version = "0.7.3.1",
            commit_marker = "BUILD-ID.txt", verify_entire_base_manifest = true,
            operations = new List<Operation>
            {
                Op(replaced, Sha("old"), "new"),
                Op(deleted, Sha("deleted"), null),
                Op(added, null, "added"),
                Op(Auxiliary, Put(root, Auxiliary, "{}"), "{\"build\":2}"),
                Op("SHA256SUMS.txt", baseId, newManifest),
                Op("BUILD-ID.txt", Put(root, "BUILD-ID.txt", Marker(baseId, "0.7.3.0")), Marker(nextId, "0.7.3.1"))
            }
        };
        // The auxiliary file also admits "[]" as an old state, which
        // PreflightAdmitsOnlyPlannedOldStates uses.
        plan.operations[3].accepted_old_sha256 = new[] { Sha("[]") };
        Set("Root", root);
        Set("Assets", assets);
        Set("SourceId", baseId);
        Set("SourceAssets", sources);
        // ExpectedPlanSha is the hash of exactly the serialized text stored in transaction.json.
        Set("ExpectedPlanSha", Put(sources, "transaction.json", new JavaScriptSerializer().Serialize(plan)));
        // Plan holds the same object as the plan field, so a test that changes plan later changes
        // the program's Plan too.
        Set("Plan", plan);
        Set("JournalPath", journal);
        // Static fields outlive a test instance, so the journal and the auxiliary rejection flag
        // are reset here.
        Set("Current", null);
        Set("AuxiliaryAdmissionRejected", false);
    }

    public void Dispose() { Directory.Delete(temp, true); }

    [Fact]
    public void StartRefusesWithOneErrorLogInTheRoot()
    {
        // This run passes no --root, and nothing under temp may change.
        Dictionary<string, string> before = Tree(temp);
        Assert.Equal(1, Run("--apply", "--assets", assets));
        Assert.Equal(before, Tree(temp));
        // The root's marker carries baseId rather than DefaultSource, so the start is refused.
        Assert.Contains("Source build does not belong to this patch", RunLogged("--apply"));
        string source = (string)Get("DefaultSource");
        // A marker for DefaultSource plus a plan file in its sources folder moves the refusal on
        // to the plan hash check.
        Put(root, "BUILD-ID.txt", Marker(source, "0.7.3.0"));
        Put(Path.Combine(assets, "sources", source), "transaction.json", new JavaScriptSerializer().Serialize(plan));
        Assert.Contains("Update plan SHA mismatch", RunLogged("--apply"));
        Assert.Contains("Expected --apply or --rollback", RunLogged("--update"));
    }

    [Fact]
    public void ApplyWritesTheNewTreeAndTheMarkerLast()
    {
        Begin();
        // Every operation except the marker is applied, and then the tree is checked against the
        // new manifest before the marker is written.
        foreach (Operation op in plan.operations.Where(o => o.path != "BUILD-ID.txt")) Call("ApplyOperation", op);
        Call("VerifyTree", Call("Manifest", Path.Combine(assets, "next-manifest.tsv")));
        Call("ApplyOperation", plan.operations.Single(o => o.path == "BUILD-ID.txt"));
        Assert.Equal("new", File.ReadAllText(Full(replaced)));
        Assert.False(File.Exists(Full(deleted)));
        Assert.Equal("added", File.ReadAllText(Full(added)));
        // Passing true asks CheckMarker to accept the marker that the last operation wrote.
        Call("CheckMarker", true);
        Call("VerifyCompletedAuxiliary");
        Journal saved = Saved();
        // The saved journal lists every operation's path in plan order.
        Assert.Equal(plan.operations.Select(o => o.path), saved.files.Select(h => h.path));
        foreach (Held held in saved.files)
        {
            Assert.True(held.write_completed);
            // Backup paths are relative to the journal's folder, and each backup must hold the
            // original content's hash.
            if (held.existed) Assert.Equal(held.sha256, Sha(File.ReadAllText(Path.Combine(Path.GetDirectoryName(journal), held.backup))));
        }
    }

    [Fact]
    public void RollbackRestoresEveryOriginal()
    {
        Dictionary<string, string> before = Tree(root);
        Begin();
        // Take(4) applies the replace, delete, add and auxiliary steps, leaving the checksum file
        // and marker untouched.
        foreach (Operation op in plan.operations.Take(4)) Call("ApplyOperation", op);
        Call("Rollback");
        Assert.Equal(before, Tree(root));
        Assert.Equal("rolled_back", Saved().state);
    }

    [Fact]
    public void RollbackRefusesAForeignChangeBeforeRestoringAnything()
    {
        Begin();
        Call("ApplyOperation", plan.operations[0]);
        Call("ApplyOperation", plan.operations[1]);
        // The deleted script reappears with content that no operation wrote.
        File.WriteAllText(Full(deleted), "someone else's");
        Refused("External/unowned destination change blocks rollback", () => Call("Rollback"));
        // The replaced file still holds the new text, so rollback was refused before any restore.
        Assert.Equal("new", File.ReadAllText(Full(replaced)));
    }

    [Fact]
    public void PreflightAdmitsOnlyPlannedOldStates()
    {
        File.WriteAllText(Full(replaced), "edited");
        Refused("Unadmitted old file state: " + replaced, () => Call("PreflightOriginals"));
        // Only a non-auxiliary file failed here, so the auxiliary flag stays false.
        Assert.False((bool)Get("AuxiliaryAdmissionRejected"));
        File.WriteAllText(Full(replaced), "old");
        File.WriteAllText(Full(Auxiliary), "[]");
        // PreflightOriginals returns each path's admitted hash, here the extra "[]" state from
        // accepted_old_sha256.
        Assert.Equal(Sha("[]"), ((Dictionary<string, string>)Call("PreflightOriginals"))[Auxiliary]);
        File.WriteAllText(Full(Auxiliary), "edited");
        Refused("Unadmitted old file state: " + Auxiliary, () => Call("PreflightOriginals"));
        Assert.True((bool)Get("AuxiliaryAdmissionRejected"));
        // Preflight refusals leave no journal behind.
        Assert.False(File.Exists(journal));
    }

    [Fact]
    public void PathsStayPlainAndInsideTheRoot()
    {
        // Covers empty, doubled slash, dot and dot-dot segments, a trailing-dot segment,
        // backslash, a leading slash and a control character.
        foreach (string rel in new[] { "", "a//b", "a/./b", "a/../b", "a./b", "a\\b", "/a", "a\u0001b" })
            Assert.Throws<InvalidOperationException>(() => Call("Rel", rel));
        Directory.CreateDirectory(Path.Combine(temp, "outside"));
        // The link is made with ln, so this test needs a system with that command.
        Process.Start("ln", "-s \"" + Path.Combine(temp, "outside") + "\" \"" + Full("linked") + "\"").WaitForExit();
        Refused("Linked/reparse path", () => Call("Join", root, "linked/file.txt"));
    }

    [Fact]
    public void ManifestRefusesBadRowsDuplicatesAndEmptiness()
    {
        string row = Row("a", Sha("a"));
        Refused("Invalid manifest row", () => Call("Manifest", ManifestFile(row + "nothex\tb\n")));
        // "a" and "A" differ only in case, yet count as a duplicate.
        Refused("Duplicate manifest path", () => Call("Manifest", ManifestFile(row + Row("A", Sha("b")))));
        Refused("Empty manifest", () => Call("Manifest", ManifestFile("")));
    }

    [Fact]
    public void VerifyTreeChecksHashesAndTheActiveProfile()
    {
        object rows = Call("Manifest", Path.Combine((string)Get("SourceAssets"), "base-manifest.tsv"));
        // edited appends a disabled entry, and dropped disables mod0 instead of enabling it.
        string edited = profile + "-extra\n", dropped = profile.Replace("+mod0\n", "-mod0\n");
        Put(root, Profile, edited);
        Refused("Resource SHA differs: " + Profile, () => Call("VerifyTree", rows));
        // With both hashes accepted, the edited profile passes although it differs from the
        // manifest row.
        plan.accepted_base_profile_sha256 = new[] { Sha(edited), Sha(dropped) };
        Call("VerifyTree", rows);
        Put(root, Profile, dropped);
        Refused("Resource SHA differs: " + Profile, () => Call("VerifyTree", rows));
        // Here the manifest hash matches the dropped profile, and the refusal comes from the
        // profile check instead.
        Refused("Wrong active profile", () => Call("VerifyTree", new Dictionary<string, string> { { Profile, Sha(dropped) } }));
        Put(root, Profile, edited);
        // The profile still enables mod0, but its folder is gone.
        Directory.Delete(Full(mods + "mod0"));
        Refused("Missing active mod: +mod0", () => Call("VerifyTree", rows));
    }

    /// <summary>Apply's steps after LoadPlan, up to the first write.</summary>
    private void Begin()
    {
        Call("CheckMarker", false);
        Set("AdmittedBefore", Call("PreflightOriginals"));
        // The journal starts in state prepared and is saved before any snapshot.
        Set("Current", new Journal { schema = 2, root = root, plan_sha256 = (string)Get("ExpectedPlanSha"), state = "prepared" });
        Call("SaveJournal");
        // Every operation is snapshotted before any ApplyOperation runs.
        foreach (Operation op in plan.operations) Call("Snapshot", op);
    }

    /// <summary>
    /// Reads the journal from disk, so tests see what was persisted rather than the in-memory
    /// Current.
    /// </summary>
    private Journal Saved() { return new JavaScriptSerializer().Deserialize<Journal>(File.ReadAllText(journal)); }

    private string Full(string rel) { return Path.Combine(root, rel); }

    private string Blob(string text) { return Put(assets, "blobs/" + Sha(text), text); }

    private Operation Op(string path, string old, string text)
    {
        // A null text gives an operation with neither a new hash nor a blob.
        string sha = text == null ? null : Blob(text);
        return new Operation { path = path, expected_old_sha256 = old, new_sha256 = sha, blob = sha == null ? null : "blobs/" + sha };
    }

    private string ManifestFile(string text)
    {
        Put(temp, "manifest.tsv", text);
        return Path.Combine(temp, "manifest.tsv");
    }

    private static string Put(string folder, string rel, string text)
    {
        string path = Path.Combine(folder, rel);
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        File.WriteAllText(path, text);
        // Returning the hash lets callers write a file and build its manifest row in one step.
        return Sha(text);
    }

    /// <summary>
    /// Rows are hash, tab, relative path and newline.
    /// </summary>
    private static string Row(string rel, string sha) { return sha + "\t" + rel + "\n"; }

    private static string Marker(string id, string version) { return "build\n" + id + "\nDomino Edition " + version + "\n"; }

    /// <summary>
    /// UTF-8 without a byte order mark matches File.WriteAllText's default, so Sha(text) equals the
    /// hash of the written file; "AB-CD" from BitConverter becomes "abcd".
    /// </summary>
    private static string Sha(string text)
    {
        using (SHA256 sha = SHA256.Create())
            return BitConverter.ToString(sha.ComputeHash(new UTF8Encoding(false).GetBytes(text))).Replace("-", "").ToLowerInvariant();
    }

    private static Dictionary<string, string> Tree(string folder)
    {
        // Keys are paths relative to the folder and values are base64 contents, so dictionary
        // equality compares whole trees byte for byte.
        return Directory.GetFiles(folder, "*", SearchOption.AllDirectories)
            .ToDictionary(path => path.Substring(folder.Length + 1), path => Convert.ToBase64String(File.ReadAllBytes(path)));
    }

    /// <summary>Runs the built program as a user starts it, through mono where this is Mono.</summary>
    private static int Run(params string[] args)
    {
        string exe = typeof(Spec).Assembly.Location, line = string.Join(" ", args.Select(a => "\"" + a + "\""));
        // The Mono.Runtime type exists only under Mono, where the assembly is started through
        // mono.
        bool mono = Type.GetType("Mono.Runtime") != null;
        using (Process process = Process.Start(new ProcessStartInfo(mono ? "mono" : exe, mono ? "\"" + exe + "\" " + line : line) { UseShellExecute = false }))
        {
            process.WaitForExit();
            return process.ExitCode;
        }
    }

    /// <summary>Runs a failing command and returns its one error log, the only file it may add.</summary>
    private string RunLogged(string command)
    {
        Dictionary<string, string> before = Tree(root);
        Assert.Equal(1, Run(command, "--root", root, "--assets", assets));
        Dictionary<string, string> after = Tree(root);
        // Single fails unless exactly one file was added.
        string log = after.Keys.Except(before.Keys).Single();
        after.Remove(log);
        Assert.Equal(before, after);
        Assert.Equal("errors", Path.GetFileName(Path.GetDirectoryName(log)));
        string text = File.ReadAllText(Full(log));
        // Deleting the log lets the next RunLogged start from the same tree.
        File.Delete(Full(log));
        return text;
    }

    private static object Get(string name) { return Program.GetField(name, BindingFlags.NonPublic | BindingFlags.Static).GetValue(null); }

    private static void Set(string name, object value) { Program.GetField(name, BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, value); }

    private static object Call(string name, params object[] args)
    {
        // Invoke wraps thrown exceptions; rethrowing the inner one keeps its stack and lets
        // Assert.Throws see the real type.
        try { return Program.GetMethod(name, BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, args); }
        catch (TargetInvocationException e)
        {
            ExceptionDispatchInfo.Capture(e.InnerException).Throw();
            throw;
        }
    }

    private static void Refused(string text, Action action)
    {
        // Assert.Throws requires exactly InvalidOperationException, not a derived type, and the
        // message must contain the given text.
        Assert.Contains(text, Assert.Throws<InvalidOperationException>(action).Message);
    }
}
