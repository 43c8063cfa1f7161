/*
 * Applies or rolls back a hash-checked file update to an installation folder, with a journal on
 * disk so an interrupted run can be undone. Main reads the command and option pairs, SelectPlan
 * picks the source build from the installed marker or an active journal, and LoadPlan checks the
 * plan's hash and matches its operations against the base and next manifests. Apply checks every
 * original, creates a journal and an active pointer, backs up each destination, records the write
 * intent before each write, verifies the next tree and writes the build marker last. On failure,
 * Rollback restores only files whose current hash equals the after-state this run recorded. The
 * static fields are filled in call order: Root and Assets, then the plan, then the journal, and
 * later steps read them.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

internal static class UpdateTransaction
{
    /// <summary>
    /// Build identity the update must reach. LoadPlan requires the plan's next_build_id to equal
    /// it, and that id must also be the SHA-256 of next-manifest.tsv.
    /// </summary>
    private const string TargetId = "f63f30fbfcfef01a2ab36fc06aba5252650622ce0b89d27ac5f561767ec32165";
    /// <summary>
    /// Source build assumed when the installed marker already shows the target and no journal names
    /// another plan.
    /// </summary>
    private const string DefaultSource = "bc0e8de364c1a4b3f6cb85c8a988cec907c2c9cfee5c27f7193203d37b68e44c";
    private const string Profile = "GAMMA/profiles/GAMMA COOP World Expansion/modlist.txt";
    private const string Mcm = "GAMMA/mods/Complete - Community Expansion Compatibility/gamedata/configs/axr_options.ltx";
    private const string Auxiliary = "COOP-BUILD.json";
    /// <summary>
    /// Maps a source build id to the SHA-256 its transaction.json must have. SelectPlan also
    /// searches it backwards, from a journal's plan hash to the source id.
    /// </summary>
    private static readonly Dictionary<string, string> PlanHashes = new Dictionary<string, string>(StringComparer.Ordinal)
    {
        {"bc0e8de364c1a4b3f6cb85c8a988cec907c2c9cfee5c27f7193203d37b68e44c","9a87ac556ca94f5d1ef7f0e7a60b427d368ca50805e0ed5cf15c1fc06bc92ab2"}
    };
    private static string ExpectedPlanSha;
    private static string SourceAssets, SourceId;
    private static readonly UTF8Encoding Utf8 = new UTF8Encoding(false);
    private static readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
    /// <summary>
    /// Accepts lowercase hex only, which matches the lowercase output of Sha.
    /// </summary>
    private static readonly Regex Hex = new Regex("^[0-9a-f]{64}$");
    private static string Root, Assets, JournalPath;
    private static bool RootValidated;
    private static bool AuxiliaryAdmissionRejected;
    /// <summary>
    /// Paths a user may edit. Operations may not target them, and Rollback never restores them; it
    /// only records in preserved_external_mutable the ones that changed.
    /// </summary>
    private static readonly string[] Protected = new string[]
    {
        "GAMMA/ModOrganizer.ini","Anomaly/appdata/user.ltx",
        Mcm,
        "GAMMA/portable.txt",".gammapack-configured","launcher-check.txt","launcher-error.txt"
    };
    /// <summary>
    /// Hash of each operation's destination at preflight, or null if the file was absent. Snapshot
    /// requires that the file still matches it.
    /// </summary>
    private static Dictionary<string, string> AdmittedBefore;
    private static Spec Plan;
    private static Journal Current;

    private static void Require(bool value, string text)
    {
        if (!value) throw new InvalidOperationException(text);
    }

    /// <summary>
    /// Joins BitConverter's dashed uppercase hex and lowercases it, so the bytes AB 01 become
    /// "AB-01" and then "ab01".
    /// </summary>
    private static string Sha(string path)
    {
        using (FileStream stream = File.OpenRead(path))
        using (SHA256 sha = SHA256.Create())
            return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
    }

    /// <summary>
    /// Walks from the full path up to the drive root and rejects any existing part that is a
    /// reparse point. Parts that don't exist yet are skipped, so a file about to be created can
    /// still be checked.
    /// </summary>
    private static void NoLinks(string path)
    {
        string full = Path.GetFullPath(path);
        for (string item = full; !string.IsNullOrEmpty(item); item = Path.GetDirectoryName(item))
            if (File.Exists(item) || Directory.Exists(item))
                Require((File.GetAttributes(item) & FileAttributes.ReparsePoint) == 0, "Linked/reparse path: " + item);
    }

    /// <summary>
    /// Accepts only relative paths that use forward slashes. "a/b.txt" passes; "a\b", "/a",
    /// "a/../b", "a//b" and "a/b." throw. The input comes back unchanged.
    /// </summary>
    private static string Rel(string rel)
    {
        Require(!string.IsNullOrEmpty(rel) && !rel.Contains('\\') && !Path.IsPathRooted(rel), "Invalid relative path");
        Require(!Regex.IsMatch(rel, "[\\x00-\\x1f:<>|?*\"]"), "Invalid path characters");
        string[] parts = rel.Split('/');
        Require(parts.All(p => p.Length > 0 && p != "." && p != ".." && !p.EndsWith(".") && !p.EndsWith(" ")), "Unsafe relative path");
        return rel;
    }

    /// <summary>
    /// Resolves a checked relative path under a root and rejects any result that leaves the root or
    /// passes through a link.
    /// </summary>
    private static string Join(string root, string rel)
    {
        string full = Path.GetFullPath(Path.Combine(root, Rel(rel).Replace('/', Path.DirectorySeparatorChar)));
        // The separator added before the prefix test stops root "D:\x" from admitting
        // "D:\xy\file". The match ignores case, as Windows paths do.
        Require(full.StartsWith(root.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase), "Path escaped root");
        NoLinks(full);
        return full;
    }

    private static string Installed(string rel) { return Join(Root, rel); }

    /// <summary>
    /// Writes to a unique sibling temp file with write-through and a flush to disk, then swaps it
    /// into place, so the target holds either the old or the new bytes in full. The finally block
    /// removes the temp file if the swap did not happen.
    /// </summary>
    private static void AtomicBytes(string path, byte[] bytes)
    {
        NoLinks(path);
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        string temp = path + ".domino-" + Guid.NewGuid().ToString("N");
        try
        {
            using (FileStream output = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None, 1 << 20, FileOptions.WriteThrough))
            {
                output.Write(bytes, 0, bytes.Length);
                output.Flush(true);
            }
            NoLinks(path);
            // File.Replace needs an existing destination, so a missing file is moved into place
            // instead.
            if (File.Exists(path)) File.Replace(temp, path, null);
            else File.Move(temp, path);
        }
        finally { if (File.Exists(temp)) File.Delete(temp); }
    }

    /// <summary>
    /// expected is the hash the staged copy must have. When checkCurrent is set, currentExpected is
    /// the hash dest must still have just before the swap, where null means dest must be absent.
    /// </summary>
    private static void AtomicCopy(string source, string dest, string expected, string currentExpected, bool checkCurrent)
    {
        NoLinks(source);
        NoLinks(dest);
        Directory.CreateDirectory(Path.GetDirectoryName(dest));
        string temp = dest + ".domino-" + Guid.NewGuid().ToString("N");
        try
        {
            using (FileStream input = File.OpenRead(source))
            using (FileStream output = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None, 1 << 20, FileOptions.WriteThrough))
            { input.CopyTo(output, 1 << 20); output.Flush(true); }
            // Hashing the temp copy, not the source, checks the exact bytes that will be swapped
            // in.
            Require(Sha(temp) == expected, "Staged source changed: " + source);
            NoLinks(dest);
            if (checkCurrent) Require((File.Exists(dest) ? Sha(dest) : null) == currentExpected, "Destination changed before commit: " + dest);
            if (File.Exists(dest)) File.Replace(temp, dest, null);
            else File.Move(temp, dest);
        }
        finally { if (File.Exists(temp)) File.Delete(temp); }
    }

    /// <summary>
    /// Writes the whole journal again after each change, so the file on disk always shows the last
    /// finished step.
    /// </summary>
    private static void SaveJournal() { AtomicBytes(JournalPath, Utf8.GetBytes(Json.Serialize(Current))); }

    private static bool IsProtected(string rel) { return Protected.Contains(rel, StringComparer.OrdinalIgnoreCase); }

    /// <summary>
    /// Returns null for a missing file. A directory at that path throws, so it can't be mistaken
    /// for an absent file.
    /// </summary>
    private static string DestinationSha(string rel)
    {
        string path = Installed(rel);
        Require(!Directory.Exists(path), "Unexpected directory at file destination: " + rel);
        return File.Exists(path) ? Sha(path) : null;
    }

    /// <summary>
    /// A missing file gives null, so an operation with a null expected_old_sha256 admits only
    /// absence. Only the auxiliary file may also match its accepted alternatives.
    /// </summary>
    private static bool OriginalAllowed(Operation op, string actual)
    {
        return actual == op.expected_old_sha256 ||
               (op.path == Auxiliary && (op.accepted_old_sha256 ?? new string[0]).Contains(actual));
    }

    /// <summary>
    /// Checks every destination before anything is written and stops at the first one that isn't
    /// admitted. A failure on the auxiliary file also sets the flag that stops Main from writing an
    /// error file.
    /// </summary>
    private static Dictionary<string, string> PreflightOriginals()
    {
        Dictionary<string, string> result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (Operation op in Plan.operations)
        {
            try
            {
                string actual = DestinationSha(op.path);
                Require(OriginalAllowed(op, actual), "Unadmitted old file state: " + op.path);
                result.Add(op.path, actual);
            }
            catch
            {
                if (op.path == Auxiliary) AuxiliaryAdmissionRejected = true;
                throw;
            }
        }
        return result;
    }

    /// <summary>
    /// Reads the original state from the journal, not from disk, and checks it against the plan
    /// again.
    /// </summary>
    private static string SnapshotBefore(Operation op)
    {
        Held held = Current.files.Single(r => r.path == op.path);
        string before = held.existed ? held.sha256 : null;
        Require(OriginalAllowed(op, before), "Snapshot has an unadmitted original: " + op.path);
        return before;
    }

    private static void VerifyCompletedAuxiliary()
    {
        Operation op = Plan.operations.Single(o => o.path == Auxiliary);
        try { Require(DestinationSha(Auxiliary) == op.new_sha256, "Completed auxiliary metadata changed"); }
        catch { AuxiliaryAdmissionRejected = true; throw; }
    }

    /// <summary>
    /// Processes whose name can't be read are skipped. Each Process object is disposed inside the
    /// loop.
    /// </summary>
    private static void EnsureClosed()
    {
        foreach (Process process in Process.GetProcesses())
            using (process)
            {
                string name;
                try { name = process.ProcessName; }
                catch { continue; }
                // Matches names that begin with the game prefix or equal the manager name,
                // ignoring case.
                Require(!name.StartsWith("Anomaly", StringComparison.OrdinalIgnoreCase) &&
                        !name.Equals("ModOrganizer", StringComparison.OrdinalIgnoreCase),
                        "Close the game and Mod Organizer before updating.");
            }
    }

    /// <summary>
    /// Each line must be exactly "&lt;64 hex&gt;\t&lt;relative path&gt;", so a blank line or an
    /// extra tab throws. Keys ignore case, so paths that differ only in case count as duplicates.
    /// </summary>
    private static Dictionary<string, string> Manifest(string path)
    {
        Dictionary<string, string> rows = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (string line in File.ReadAllLines(path, Utf8))
        {
            string[] parts = line.Split('\t');
            Require(parts.Length == 2 && Hex.IsMatch(parts[0]), "Invalid manifest row");
            Rel(parts[1]);
            Require(!rows.ContainsKey(parts[1]), "Duplicate manifest path");
            rows.Add(parts[1], parts[0]);
        }
        Require(rows.Count > 0, "Empty manifest");
        return rows;
    }

    private static void CheckProfile()
    {
        // Counts lines that start with "+" and don't end in "_separator". "+Foo" must exist as the
        // folder Foo under the mods directory.
        string[] mods = File.ReadAllLines(Installed(Profile), Utf8)
            .Where(s => s.StartsWith("+") && !s.EndsWith("_separator")).ToArray();
        Require(mods.Length == 654, "Wrong active profile: expected 654 mods");
        foreach (string mod in mods)
            Require(Directory.Exists(Installed("GAMMA/mods/" + mod.Substring(1))), "Missing active mod: " + mod);
    }

    /// <summary>
    /// A profile hash from the plan's alternative list passes only if its "+" lines, in the same
    /// order, equal those of the bundled base-profile.txt.
    /// </summary>
    private static bool AcceptedProfile(string actual)
    {
        if (!(Plan.accepted_base_profile_sha256 ?? new string[0]).Contains(actual)) return false;
        string[] current = File.ReadAllLines(Installed(Profile), Utf8).Where(s => s.StartsWith("+")).ToArray();
        string[] old = File.ReadAllLines(Join(Assets, "base-profile.txt"), Utf8).Where(s => s.StartsWith("+")).ToArray();
        return current.SequenceEqual(old);
    }

    /// <summary>
    /// Checks every manifest entry against the disk. Files that the manifest doesn't list are not
    /// checked.
    /// </summary>
    private static void VerifyTree(Dictionary<string, string> rows)
    {
        foreach (KeyValuePair<string, string> row in rows)
        {
            string path = Installed(row.Key);
            Require(File.Exists(path), "Missing base resource: " + row.Key);
            string actual = Sha(path);
            Require(actual == row.Value || (row.Key == Profile && AcceptedProfile(actual)), "Resource SHA differs: " + row.Key);
        }
        CheckProfile();
    }

    /// <summary>
    /// Runs once per path; the journal lookup ignores case. The backup name comes from the current
    /// count, so the third file recorded gets backups/2.bin. The hash is checked before and after
    /// the copy to catch a change made while copying.
    /// </summary>
    private static void Snapshot(Operation op)
    {
        string rel = op.path;
        if (Current.files.Any(r => r.path.Equals(rel, StringComparison.OrdinalIgnoreCase))) return;
        string path = Installed(rel), expected = AdmittedBefore[rel];
        bool existed = expected != null;
        Require(DestinationSha(rel) == expected, "Original changed after preflight: " + rel);
        Held held = new Held { path = rel, existed = existed, sha256 = expected, backup = "backups/" + Current.files.Count + ".bin" };
        // Backups live next to the journal, and the backup path is stored relative to the
        // journal's folder.
        if (existed) AtomicCopy(path, Join(Path.GetDirectoryName(JournalPath), held.backup), held.sha256, null, false);
        Require(DestinationSha(rel) == expected, "Original changed during snapshot: " + rel);
        Current.files.Add(held);
        // The entry is saved right after its backup exists, so Rollback sees every file that has a
        // backup.
        SaveJournal();
    }

    /// <summary>
    /// Works in two phases. The first checks every journal entry and throws before any file
    /// changes; the second restores the approved files.
    /// </summary>
    private static void Rollback()
    {
        List<Held> copies = new List<Held>();
        Dictionary<Held, string> checkedStates = new Dictionary<Held, string>();
        List<string> preserved = new List<string>();
        HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (Held held in Current.files)
        {
            Rel(held.path);
            Require(seen.Add(held.path), "Duplicate rollback destination");
            Operation op = Plan.operations.SingleOrDefault(o => o.path.Equals(held.path, StringComparison.OrdinalIgnoreCase));
            // The journal may only name plan destinations or protected paths.
            Require(IsProtected(held.path) || op != null, "Journal has an unexpected destination");
            Require(Regex.IsMatch(held.backup, "^backups/[0-9]+\\.bin$"), "Invalid backup path");
            Require(held.existed || held.sha256 == null, "Invalid absent original state");
            // Rehashing the backup against the recorded original catches a backup that was changed
            // or cut short.
            if (held.existed) Require(Hex.IsMatch(held.sha256) && Sha(Join(Path.GetDirectoryName(JournalPath), held.backup)) == held.sha256, "Rollback backup is corrupt");
            string before = held.existed ? held.sha256 : null;
            string actual = DestinationSha(held.path);
            if (IsProtected(held.path))
            {
                // Protected files are never restored; a change is only reported.
                if (actual != before) preserved.Add(held.path);
                continue;
            }
            Require(OriginalAllowed(op, before), "Rollback original is not admitted by plan: " + held.path);
            // Files already in their original state need no work; this includes entries whose
            // write never started.
            if (actual == before) continue;
            // Restores a file only if the journal shows this run meant to write exactly the plan's
            // new hash, and, once the write finished, that it really wrote it.
            Require(Current.schema == 2 && held.write_intent &&
                    held.expected_after_sha256 == op.new_sha256 &&
                    (!held.write_completed || held.after_sha256 == op.new_sha256),
                    "No trustworthy rollback write intent: " + held.path);
            // Any other content means someone else changed the file, so rollback refuses to
            // overwrite it.
            Require(actual == held.expected_after_sha256, "External/unowned destination change blocks rollback: " + held.path);
            copies.Add(held);
            checkedStates.Add(held, actual);
        }
        // Restores in the reverse of the journal's order.
        foreach (Held held in copies.AsEnumerable().Reverse())
        {
            string path = Installed(held.path);
            if (held.existed)
                AtomicCopy(Join(Path.GetDirectoryName(JournalPath), held.backup), path, held.sha256, checkedStates[held], true);
            else
            {
                // The original was absent, so the file is deleted, but only if it still holds the
                // checked hash.
                Require(DestinationSha(held.path) == checkedStates[held], "Destination changed after rollback preflight: " + held.path);
                File.Delete(path);
            }
        }
        Current.preserved_external_mutable = preserved;
        Current.state = "rolled_back";
        SaveJournal();
    }

    /// <summary>
    /// Saves the intent before the write, so if a write is cut off, the journal still lets Rollback
    /// recognise that file as this run's.
    /// </summary>
    private static void PersistIntent(Operation op)
    {
        Held held = Current.files.Single(r => r.path == op.path);
        SnapshotBefore(op);
        held.expected_after_sha256 = op.new_sha256;
        held.write_intent = true;
        SaveJournal();
    }

    /// <summary>
    /// Order: check the original, save the intent, write or delete, check the result, then save
    /// completion. Each step depends on the one before.
    /// </summary>
    private static void ApplyOperation(Operation op)
    {
        string before = SnapshotBefore(op);
        Require(DestinationSha(op.path) == before, "Old file changed before update: " + op.path);
        PersistIntent(op);
        if (op.new_sha256 == null)
        {
            Require(DestinationSha(op.path) == before, "Old file changed after write intent: " + op.path);
            File.Delete(Installed(op.path));
        }
        else AtomicCopy(Join(Assets, op.blob), Installed(op.path), op.new_sha256, before, true);
        string after = DestinationSha(op.path);
        Require(after == op.new_sha256, "Written destination differs from expected after-state: " + op.path);
        Held held = Current.files.Single(r => r.path == op.path);
        held.after_sha256 = after;
        held.write_completed = true;
        SaveJournal();
    }

    /// <summary>
    /// Checks the plan file's hash before it is deserialized, then checks that the plan agrees with
    /// both manifests.
    /// </summary>
    private static void LoadPlan()
    {
        string path = Join(SourceAssets, "transaction.json");
        Require(Sha(path) == ExpectedPlanSha, "Update plan SHA mismatch");
        Plan = Json.Deserialize<Spec>(File.ReadAllText(path, Utf8));
        Require(Plan.base_build_id == SourceId && Plan.next_build_id == TargetId &&
                Plan.next_version == "0.7.3.1" && Plan.commit_marker == "BUILD-ID.txt" &&
                Plan.verify_entire_base_manifest, "Unsupported update plan");
        Require(Hex.IsMatch(Plan.base_build_id) && Hex.IsMatch(Plan.next_build_id), "Invalid build identity");
        // Each build id is itself the SHA-256 of its manifest file.
        Require(Sha(Join(SourceAssets, "base-manifest.tsv")) == Plan.base_build_id &&
                Sha(Join(Assets, "next-manifest.tsv")) == Plan.next_build_id,
                "Embedded manifest SHA mismatch");
        Dictionary<string, string> old = Manifest(Join(SourceAssets, "base-manifest.tsv"));
        Dictionary<string, string> next = Manifest(Join(Assets, "next-manifest.tsv"));
        // The launcher and the profile must have the same hash in the plan, the base manifest and
        // the next manifest, so this update never touches them.
        Require(Plan.launcher_action == "none_unchanged" &&
                Hex.IsMatch(Plan.unchanged_launcher_sha256) &&
                old["GAMMA-COOP.exe"] == Plan.unchanged_launcher_sha256 &&
                next["GAMMA-COOP.exe"] == Plan.unchanged_launcher_sha256 &&
                Hex.IsMatch(Plan.unchanged_profile_sha256) &&
                old[Profile] == Plan.unchanged_profile_sha256 &&
                next[Profile] == Plan.unchanged_profile_sha256,
                "Adjacent update requires an unchanged launcher/profile and no external configuration action");
        HashSet<string> operationPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (Operation op in Plan.operations)
        {
            Rel(op.path);
            Require(operationPaths.Add(op.path), "Duplicate update operation");
            // Operations may not write user settings, profiles, protected files or the launcher.
            Require(!op.path.StartsWith("Anomaly/appdata/", StringComparison.OrdinalIgnoreCase) &&
                    !op.path.StartsWith("GAMMA/profiles/", StringComparison.OrdinalIgnoreCase) &&
                    !IsProtected(op.path) && !op.path.Equals("GAMMA-COOP.exe", StringComparison.OrdinalIgnoreCase),
                    "Protected update destination");
            if (op.expected_old_sha256 != null) Require(Hex.IsMatch(op.expected_old_sha256), "Invalid old SHA");
            // Alternatives are allowed only on the auxiliary file: at most three, distinct, and
            // never equal to its expected or new hash. A null entry is allowed, which admits an
            // absent file.
            if (op.accepted_old_sha256 != null)
            {
                string[] alternatives = op.accepted_old_sha256;
                Require(op.path == Auxiliary && op.expected_old_sha256 != null && op.new_sha256 != null &&
                        alternatives.Length <= 3 && alternatives.All(s => s == null || Hex.IsMatch(s)) &&
                        alternatives.Distinct().Count() == alternatives.Length &&
                        !alternatives.Contains(op.expected_old_sha256) && !alternatives.Contains(op.new_sha256),
                        "Auxiliary alternatives are valid only for exact COOP-BUILD.json");
            }
            // The blob path is derived from the hash, so new_sha256 h must use "blobs/h", and that
            // file must hash to h.
            if (op.new_sha256 != null)
                Require(Hex.IsMatch(op.new_sha256) && op.blob == "blobs/" + op.new_sha256 &&
                        Sha(Join(Assets, op.blob)) == op.new_sha256, "Replacement blob SHA mismatch");
        }
        Require(Plan.operations.Count(o => o.path == "BUILD-ID.txt") == 1, "Missing final build marker");
        Require(Plan.operations.Count(o => o.path == Auxiliary) == 1, "Missing auxiliary metadata operation");
        Require(Plan.operations.Count(o => o.path == "SHA256SUMS.txt") == 1, "Missing final manifest operation");
        Dictionary<string, Operation> ops = Plan.operations.ToDictionary(x => x.path, StringComparer.OrdinalIgnoreCase);
        // Every path in either manifest is checked. An unchanged path must have no operation. A
        // changed one needs an operation that matches exactly, so a path found only in next needs
        // expected_old_sha256 null.
        foreach (string rel in old.Keys.Union(next.Keys, StringComparer.OrdinalIgnoreCase))
        {
            string before, after;
            old.TryGetValue(rel, out before); next.TryGetValue(rel, out after);
            Operation op; ops.TryGetValue(rel, out op);
            if (before == after) Require(op == null, "Unexpected operation on unchanged immutable resource: " + rel);
            else Require(op != null && op.expected_old_sha256 == before && op.new_sha256 == after, "Manifest delta lacks matching exact operation: " + rel);
        }
        foreach (Operation op in Plan.operations)
        {
            bool special = op.path == "BUILD-ID.txt" || op.path == Auxiliary || op.path == "SHA256SUMS.txt";
            // Apart from the three special files, operations are limited to two mod subtrees and
            // must name a path listed in a manifest.
            Require(special || ((op.path.StartsWith("GAMMA/mods/Complete - Community Expansion Compatibility/gamedata/", StringComparison.Ordinal) ||
                    op.path == "GAMMA/mods/Complete - Immersion Compatibility/gamedata/scripts/ghillie_equip_override.script") &&
                    (old.ContainsKey(op.path) || next.ContainsKey(op.path))), "Unexpected 0.7.3.1 operation destination");
            if (!special) Require(op.accepted_old_sha256 == null, "Unexpected resource admission alternatives");
        }
        Operation manifestOp = Plan.operations.Single(o => o.path == "SHA256SUMS.txt");
        // The installed SHA256SUMS.txt hashes to the build id, so replacing it moves the identity
        // from base to next.
        Require(manifestOp.expected_old_sha256 == Plan.base_build_id && manifestOp.new_sha256 == Plan.next_build_id,
                "Manifest operation identity mismatch");
        Operation markerOp = Plan.operations.Single(o => o.path == "BUILD-ID.txt");
        // The marker blob must have exactly three lines, with the next build id as the second
        // line.
        Require(File.ReadAllText(Join(Assets, markerOp.blob), Utf8) ==
                "GAMMA COOP 2026.11.10-phase0731\n" + Plan.next_build_id + "\nDomino Edition 0.7.3.1\n",
                "Final marker contents differ from exact 0.7.3.1 identity");
    }

    /// <summary>
    /// Checks the installed marker's hash and its build id and version lines against the base or
    /// next side of the plan.
    /// </summary>
    private static void CheckMarker(bool next)
    {
        Operation op = Plan.operations.Single(o => o.path == "BUILD-ID.txt");
        Require(Sha(Installed("BUILD-ID.txt")) == (next ? op.new_sha256 : op.expected_old_sha256), "Installed marker SHA differs");
        string[] marker = File.ReadAllLines(Installed("BUILD-ID.txt"), Utf8);
        Require(marker.Length == 3 && marker[1] == (next ? Plan.next_build_id : Plan.base_build_id) &&
                marker[2] == "Domino Edition " + (next ? Plan.next_version : Plan.base_version),
                "Installed marker identity differs");
    }

    private static void Apply()
    {
        EnsureClosed();
        LoadPlan();
        // The second line of the marker holds the build id.
        string marker = File.ReadAllLines(Installed("BUILD-ID.txt"), Utf8)[1];
        string active = Installed(".domino-update/active.json");
        string existingJournal = null;
        Journal existing = null;
        // An existing journal must lie inside the update folder and belong to this root before its
        // state is used.
        if (File.Exists(active))
        {
            existingJournal = Json.Deserialize<Dictionary<string, string>>(File.ReadAllText(active, Utf8))["journal"];
            Require(existingJournal.StartsWith(Installed(".domino-update").TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase), "Unsafe active journal");
            NoLinks(existingJournal);
            existing = Json.Deserialize<Journal>(File.ReadAllText(existingJournal, Utf8));
            Require(existing.root == Root, "Active journal belongs to another installation");
        }
        // Already updated: verify the result and, if this plan's journal is unfinished, mark it
        // complete. A re-run then changes nothing else.
        if (marker == Plan.next_build_id && Sha(Installed("SHA256SUMS.txt")) == Plan.next_build_id)
        {
            CheckMarker(true);
            VerifyTree(Manifest(Join(Assets, "next-manifest.tsv")));
            VerifyCompletedAuxiliary();
            if (existing != null && existing.plan_sha256 == ExpectedPlanSha && existing.state != "complete")
            {
                JournalPath = existingJournal; Current = existing; Current.state = "complete"; SaveJournal();
            }
            else if (existing != null)
                Require(existing.state == "complete" || existing.state == "rolled_back",
                        "An unfinished different update needs recovery first");
            return;
        }
        Require(marker == Plan.base_build_id && Sha(Installed("SHA256SUMS.txt")) == Plan.base_build_id,
                "Source manifest or build marker differs");
        CheckMarker(false);
        if (existing != null)
            Require(existing.state == "complete" || existing.state == "rolled_back",
                    "An unfinished update needs --rollback first");
        // Preflight runs before any journal exists, so a disallowed original fails without writing
        // anything.
        AdmittedBefore = PreflightOriginals();
        // Each run gets a fresh journal folder, so older journals and backups stay in place.
        JournalPath = Installed(".domino-update/0.7.3.1/" + Guid.NewGuid().ToString("N") + "/journal.json");
        Current = new Journal { schema = 2, root = Root, plan_sha256 = ExpectedPlanSha, state = "prepared" };
        SaveJournal();
        // The pointer is written after the journal, so it always names a journal that exists.
        AtomicBytes(active, Utf8.GetBytes(Json.Serialize(new Dictionary<string, string> { { "journal", JournalPath } })));
        try
        {
            // Every destination is backed up before any write starts.
            foreach (Operation op in Plan.operations) Snapshot(op);
            Current.state = "applying"; SaveJournal();
            // The marker is left out here and written last, after the tree check, so it shows the
            // next build only after the other files are written.
            foreach (Operation op in Plan.operations.Where(o => o.path != "BUILD-ID.txt")) ApplyOperation(op);
            Current.state = "verifying"; SaveJournal();
            VerifyTree(Manifest(Join(Assets, "next-manifest.tsv")));
            ApplyOperation(Plan.operations.Single(o => o.path == "BUILD-ID.txt"));
            Current.state = "complete"; SaveJournal();
        }
        catch (Exception ex)
        {
            Current.error = ex.ToString(); SaveJournal();
            try { Rollback(); }
            catch (Exception rollbackError) { Current.state = "rollback_failed"; Current.error += "\n" + rollbackError; SaveJournal(); throw; }
            throw;
        }
    }

    /// <summary>
    /// Takes the source id from the marker's second line. When rolling back, or when the marker
    /// already shows the target, an active journal's plan hash is used to find the source id
    /// instead.
    /// </summary>
    private static void SelectPlan(bool rollback)
    {
        string[] marker = File.ReadAllLines(Installed("BUILD-ID.txt"), Utf8);
        Require(marker.Length == 3, "Invalid build marker");
        SourceId = marker[1];
        if (rollback || SourceId == TargetId)
        {
            string active = Installed(".domino-update/active.json");
            if (File.Exists(active))
            {
                string journal = Json.Deserialize<Dictionary<string, string>>(File.ReadAllText(active, Utf8))["journal"];
                string updateRoot = Installed(".domino-update/0.7.3.1").TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
                // A journal outside this update's folder is ignored on apply but fails a rollback.
                if (Path.GetFullPath(journal).StartsWith(updateRoot, StringComparison.OrdinalIgnoreCase))
                {
                    NoLinks(journal);
                    Journal activeJournal = Json.Deserialize<Journal>(File.ReadAllText(journal, Utf8));
                    Require(activeJournal.root == Root, "Journal belongs to another installation");
                    // When no plan hash matches, FirstOrDefault gives a pair with a null key, and
                    // the check below fails.
                    SourceId = PlanHashes.FirstOrDefault(entry => entry.Value == activeJournal.plan_sha256).Key;
                }
                else Require(!rollback, "Unsafe rollback journal");
            }
            // At the target with no usable journal, the default source is assumed so that Apply
            // can verify the finished install.
            if (SourceId == TargetId && !rollback) SourceId = DefaultSource;
        }
        Require(SourceId != null && PlanHashes.TryGetValue(SourceId, out ExpectedPlanSha),
                "Source build does not belong to this patch");
        SourceAssets = Join(Assets, "sources/" + SourceId);
    }

    [STAThread]
    private static int Main(string[] args)
    {
        try
        {
            Dictionary<string, string> options = new Dictionary<string, string>();
            // args[0] is the command and the rest are read as pairs, as in "--apply --root R
            // --assets A". An odd trailing argument is ignored, and a repeated option throws.
            for (int i = 1; i + 1 < args.Length; i += 2) options.Add(args[i], args[i + 1]);
            Root = Path.GetFullPath(options["--root"]).TrimEnd(Path.DirectorySeparatorChar);
            NoLinks(Root);
            // After the trailing separator is trimmed, a drive root such as "C:\" becomes "C:"
            // with length 2, so drive roots are rejected.
            Require(Root.Length > 3 && Directory.Exists(Root), "Invalid installation root");
            RootValidated = true;
            Assets = Path.GetFullPath(options["--assets"]).TrimEnd(Path.DirectorySeparatorChar);
            NoLinks(Assets);
            SelectPlan(args.Length > 0 && args[0] == "--rollback");
            if (args.Length > 0 && args[0] == "--rollback")
            {
                EnsureClosed(); LoadPlan();
                JournalPath = Json.Deserialize<Dictionary<string, string>>(File.ReadAllText(Installed(".domino-update/active.json"), Utf8))["journal"];
                Require(JournalPath.StartsWith(Installed(".domino-update/0.7.3.1").TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase), "Unsafe rollback journal");
                NoLinks(JournalPath);
                Current = Json.Deserialize<Journal>(File.ReadAllText(JournalPath, Utf8));
                Require(Current.root == Root && Current.plan_sha256 == ExpectedPlanSha, "Journal belongs to another installation/update");
                // A completed update is never rolled back.
                Require(Current.state != "complete", "Completed update cannot be silently rolled back");
                // Already rolled back: check the base tree again instead of restoring a second
                // time.
                if (Current.state == "rolled_back") VerifyTree(Manifest(Join(SourceAssets, "base-manifest.tsv")));
                else Rollback();
            }
            else
            {
                Require(args.Length > 0 && args[0] == "--apply", "Expected --apply or --rollback");
                Apply();
            }
            return 0;
        }
        catch (Exception ex)
        {
            try
            {
                // An error file is written only once the root is known to be valid, and not when
                // the auxiliary file was rejected. Any failure while writing it is swallowed, so
                // the exit code stays 1.
                if (RootValidated && !AuxiliaryAdmissionRejected)
                {
                    Directory.CreateDirectory(Installed(".domino-update/errors"));
                    string path = Installed(".domino-update/errors/" + Guid.NewGuid().ToString("N") + ".txt");
                    using (FileStream output = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough))
                    {
                        byte[] bytes = Utf8.GetBytes(ex.ToString());
                        output.Write(bytes, 0, bytes.Length);
                        output.Flush(true);
                    }
                }
            }
            catch { }
            return 1;
        }
    }
}
