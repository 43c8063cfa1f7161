/*
 * Data shapes that the JSON serializer fills from the update plan and writes back as the journal.
 * Field names are the JSON keys, so renaming a field changes the file format.
 */
using System.Collections.Generic;

/// <summary>
/// One planned file change. A null new_sha256 means delete the file, and a null expected_old_sha256
/// means the file must be absent beforehand.
/// </summary>
public sealed class Operation {
    public string path;
    public string expected_old_sha256;
    public string[] accepted_old_sha256;
    public string new_sha256;
    public string blob;
}

public sealed class Spec {
    public string base_build_id;
    public string next_build_id;
    public string base_version;
    public string next_version;
    public string commit_marker;
    public bool verify_entire_base_manifest;
    public string launcher_action;
    public string unchanged_launcher_sha256;
    public string unchanged_profile_sha256;
    public string[] accepted_base_profile_sha256;
    public List<Operation> operations;
}

/// <summary>
/// Journal record for one destination: its original state and backup, plus the recorded write
/// intent and result that rollback checks.
/// </summary>
public sealed class Held {
    public string path;
    public bool existed;
    public string sha256;
    public string backup;
    public bool write_intent;
    public string expected_after_sha256;
    public bool write_completed;
    public string after_sha256;
}

public sealed class Journal {
    public int schema;
    public string root;
    public string plan_sha256;
    public string state;
    public string error;
    public List<Held> files = new List<Held>();
    public List<string> preserved_external_mutable = new List<string>();
}
