/*
 * Keeps the local character's inscriptions in a text file named by the character's UID, read once
 * and cached together with that UID. ShowLevel destroys the views it holds and builds views for
 * the inscriptions whose Scene matches the active scene. Add and Remove change both the cached
 * list and the views, then write the whole file at once. While there is no local character, File
 * gives null and reading, adding and saving do nothing.
 */
using BepInEx;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

namespace RunicInscriptions;

[Serializable]
internal class InscriptionFile
{
    public int Version = 1;
    public string Character;
    public List<Inscription> Inscriptions = new List<Inscription>();
}

/// <summary>
/// Owns the inscriptions shown right now: reads them when a level is shown, keeps them in view
/// and takes them back out.
/// </summary>
internal static class InscriptionStore
{
    /// <summary>
    /// Only the active scene's views; entries can be destroyed Unity objects, so loops over it
    /// check for null.
    /// </summary>
    static readonly List<InscriptionView> views = new List<InscriptionView>();
    public static IReadOnlyList<InscriptionView> Views => views;

    static InscriptionFile file;
    static string fileCharacter;

    public static string Folder => Path.Combine(Paths.ConfigPath, "RunicInscriptions");

    /// <summary>One file per character.</summary>
    public static string CharacterUid
    {
        get { var c = Plugin.LocalCharacter(); return c != null ? c.UID.ToString() : null; }
    }

    static string PathFor(string uid) => Path.Combine(Folder, uid + ".txt");

    static InscriptionFile File()
    {
        var uid = CharacterUid;
        if (uid == null) return null;
        if (file != null && fileCharacter == uid) return file;

        // The UID is recorded before reading, so an unreadable or missing file is still cached, as
        // an empty list, for that character.
        fileCharacter = uid;
        file = null;
        string path = PathFor(uid);
        try
        {
            if (System.IO.File.Exists(path))
                file = new InscriptionFile { Inscriptions = TextFormat.Read(System.IO.File.ReadAllText(path)) };
        }
        catch (Exception e)
        {
            Plugin.Log.LogError("cannot read " + path + ": " + e.Message);
            // The unreadable file is copied to .bad; the next Save writes this empty list to the
            // original path.
            try { System.IO.File.Copy(path, path + ".bad", true); } catch { }
        }
        if (file == null) file = new InscriptionFile();
        file.Character = uid;
        if (file.Inscriptions == null) file.Inscriptions = new List<Inscription>();
        // A missing style is filled with defaults, so the code that uses it never finds Style
        // null.
        foreach (var x in file.Inscriptions) if (x.Style == null) x.Style = new RuneStyle();
        return file;
    }

    public static void Save()
    {
        // Nothing is written until File has loaded or created the list.
        if (file == null || fileCharacter == null) return;
        try
        {
            Directory.CreateDirectory(Folder);
            string path = PathFor(fileCharacter), tmp = path + ".tmp";
            // The text goes to .tmp first, so a write that fails leaves the old file in place.
            System.IO.File.WriteAllText(tmp, TextFormat.Write(file.Inscriptions));
            if (System.IO.File.Exists(path)) System.IO.File.Delete(path);
            System.IO.File.Move(tmp, path);
        }
        catch (Exception e) { Plugin.Log.LogError("cannot save the inscriptions: " + e.Message); }
    }

    public static void ShowLevel()
    {
        // The views of the previous level are destroyed first.
        Clear();
        var f = File();
        if (f == null) return;
        string scene = SceneManagerHelper.ActiveSceneName;
        Packs.ShowLevel(scene);
        foreach (var ins in f.Inscriptions.Where(i => i.Scene == scene))
        {
            // An inscription that fails to build is logged and skipped, and the rest still show.
            try { views.Add(InscriptionBuilder.Create(ins)); }
            catch (Exception e) { Plugin.Log.LogError("inscription '" + ins.Text + "' (" + ins.Id + "): " + e); }
        }
        if (views.Count > 0) Plugin.Log.LogMessage(views.Count + " inscription(s) in " + scene);
    }

    /// <summary>All of the character's inscriptions, on every level.</summary>
    public static IEnumerable<Inscription> AllOwn => File()?.Inscriptions ?? new List<Inscription>();

    public static void Clear()
    {
        foreach (var v in views) if (v != null) UnityEngine.Object.Destroy(v.gameObject);
        views.Clear();
        Packs.Clear();
    }

    /// <summary>Finishes an inscription and keeps it.</summary>
    public static InscriptionView Add(Inscription ins)
    {
        var f = File();
        if (f == null) return null;
        // Twelve hex characters from a new GUID; Created in UTC ticks is what Last sorts by.
        ins.Id      = Guid.NewGuid().ToString("N").Substring(0, 12);
        ins.Scene   = SceneManagerHelper.ActiveSceneName;
        ins.Created = DateTime.UtcNow.Ticks;
        f.Inscriptions.Add(ins);
        var v = InscriptionBuilder.Create(ins);
        views.Add(v);
        Save();
        return v;
    }

    public static void Remove(InscriptionView v)
    {
        if (v == null) return;
        // Inscription does not override Equals, so the list removes this exact object.
        File()?.Inscriptions.Remove(v.Data);
        views.Remove(v);
        UnityEngine.Object.Destroy(v.gameObject);
        Save();
    }

    /// <summary>
    /// Drops the cached file, so the next access reads it again.
    /// </summary>
    internal static void ForgetCache()
    {
        // The views stay; only the next use of File reads the disk again.
        file = null;
        fileCharacter = null;
    }

    // The most recently written inscription in view.
    public static InscriptionView Last()
        => views.Where(v => v != null).OrderByDescending(v => v.Data.Created).FirstOrDefault();

    /// <summary>
    /// Counts the character's inscriptions on every level, not only the ones in view.
    /// </summary>
    public static int Total => File()?.Inscriptions.Count ?? 0;

    /// <summary>Where the current character's file is.</summary>
    internal static string CurrentPath
        => CharacterUid != null ? PathFor(CharacterUid) : null;
}
