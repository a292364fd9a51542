/*
 * Loads embedded resources by name: meshes from vertex and index counts followed by positions,
 * normals, UVs and indices; textures and point-filtered palettes from PNG; and mono sounds from
 * IMA ADPCM or 16-bit PCM at a fixed 24000 Hz. Meshes and clips are cached by name, while textures
 * are made anew on each call. Play and Loop create 3D audio sources as children of a given
 * transform, routed through a mixer group that is looked up lazily. MakeMaterial copies a base
 * material and clears its maps so only the given albedo shows.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.Rendering;

namespace LobCorpItems;

// Meshes, textures and sounds are embedded resources, meshes and sounds as little-endian binaries.
internal static class Assets
{
    /// <summary>
    /// Cached entries are checked for destruction before reuse and rebuilt if they are gone.
    /// </summary>
    private static readonly Dictionary<string, Mesh> meshes = new();
    private static readonly Dictionary<string, AudioClip> sounds = new();

    /// <summary>
    /// Every clip is treated as this rate: 48000 samples play for 2 s.
    /// </summary>
    private const int SoundRate = 24000;
    /// <summary>
    /// Step sizes for the decoder, indexed 0 to 88 by its clamp.
    /// </summary>
    private static readonly int[] AdpcmSteps =
    {
        7,8,9,10,11,12,13,14,16,17,19,21,23,25,28,31,34,37,41,45,50,55,60,66,73,80,
        88,97,107,118,130,143,157,173,190,209,230,253,279,307,337,371,408,449,494,544,
        598,658,724,796,876,963,1060,1166,1282,1411,1552,1707,1878,2066,2272,2499,2749,
        3024,3327,3660,4026,4428,4871,5358,5894,6484,7132,7845,8630,9493,10442,11487,
        12635,13899,15289,16818,18500,20350,22385,24623,27086,29794,32767
    };
    /// <summary>
    /// Step-index adjustment chosen by the low three bits of each nibble.
    /// </summary>
    private static readonly int[] AdpcmIndex = { -1, -1, -1, -1, 2, 4, 6, 8 };

    internal static byte[] Bytes(string name)
    {
        // Resource names are prefixed with the assembly's namespace.
        using var s = typeof(Assets).Assembly.GetManifestResourceStream("LobCorpItems." + name);
        if (s == null) throw new FileNotFoundException("Embedded asset missing: " + name);
        byte[] b = new byte[s.Length];
        int at = 0;
        while (at < b.Length) at += s.Read(b, at, b.Length - at);
        return b;
    }

    internal static Mesh LoadMesh(string name)
    {
        if (meshes.TryGetValue(name, out var cached) && cached) return cached;
        byte[] b = Bytes(name + ".mesh");
        // Layout, for example with 3 vertices and 3 indices: positions at bytes 8 to 43, normals
        // 44 to 79, UVs 80 to 103, indices 104 to 115.
        int verts = BitConverter.ToInt32(b, 0);
        int indices = BitConverter.ToInt32(b, 4);
        int at = 8;
        var v = new Vector3[verts];
        var n = new Vector3[verts];
        var uv = new Vector2[verts];
        var t = new int[indices];
        for (int i = 0; i < verts; i++) { v[i] = new Vector3(F(b, at), F(b, at + 4), F(b, at + 8)); at += 12; }
        for (int i = 0; i < verts; i++) { n[i] = new Vector3(F(b, at), F(b, at + 4), F(b, at + 8)); at += 12; }
        for (int i = 0; i < verts; i++) { uv[i] = new Vector2(F(b, at), F(b, at + 4)); at += 8; }
        for (int i = 0; i < indices; i++) { t[i] = BitConverter.ToInt32(b, at); at += 4; }

        var m = new Mesh { name = name };
        // Above 65535 vertices, the default 16-bit index format cannot address them all.
        if (verts > 65535) m.indexFormat = IndexFormat.UInt32;
        m.vertices = v;
        m.normals = n;
        m.uv = uv;
        m.triangles = t;
        // Aspiration sizes its collider from these bounds.
        m.RecalculateBounds();
        return meshes[name] = m;
    }

    private static float F(byte[] b, int o) => BitConverter.ToSingle(b, o);

    internal static Texture2D LoadTexture(string name)
    {
        // The 2x2 size is a placeholder; LoadImage resizes the texture to the PNG.
        var tex = new Texture2D(2, 2, TextureFormat.RGBA32, mipChain: true) { name = name, wrapMode = TextureWrapMode.Clamp };
        tex.LoadImage(Bytes(name + ".png"));
        return tex;
    }

    // A colour mapping where a clash of values must read as a clash, not a blend: the point filter
    // keeps adjacent colours from smearing into each other.
    internal static Texture2D LoadPalette(string name)
    {
        var tex = new Texture2D(2, 2, TextureFormat.RGBA32, mipChain: false) { name = name, wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Point };
        tex.LoadImage(Bytes(name + ".png"));
        return tex;
    }

    // ADPCM if present, otherwise 16-bit PCM; mono clips, cached by name.
    internal static AudioClip LoadSound(string name)
    {
        if (sounds.TryGetValue(name, out var cached) && cached) return cached;
        float[] s;
        if (Has(name + ".adpcm"))
        {
            s = Adpcm(Bytes(name + ".adpcm"));
        }
        else
        {
            byte[] b = Bytes(name + ".pcm");
            // Two bytes per sample; dividing by 32768 maps them to -1 up to just under 1.
            s = new float[b.Length / 2];
            for (int i = 0; i < s.Length; i++) s[i] = BitConverter.ToInt16(b, i * 2) / 32768f;
        }
        // Mono and not streamed; SetData fills the whole clip at once.
        var clip = AudioClip.Create(name, s.Length, 1, SoundRate, false);
        clip.SetData(s, 0);
        return sounds[name] = clip;
    }

    private static bool Has(string name)
    {
        return typeof(Assets).Assembly.GetManifestResourceInfo("LobCorpItems." + name) != null;
    }

    // IMA nibbles, low nibble first.
    private static float[] Adpcm(byte[] b)
    {
        // A frame count, then two samples per byte: 5 frames need 3 bytes after the header.
        int frames = BitConverter.ToInt32(b, 0);
        var s = new float[frames];
        int sample = 0, index = 0;
        for (int i = 0; i < frames; i++)
        {
            // Byte i>>1 holds the sample; even i take the low nibble.
            int n = (b[4 + (i >> 1)] >> ((i & 1) * 4)) & 15;
            int step = AdpcmSteps[index];
            // The difference is step/8, plus step, step/2 and step/4 for bits 4, 2 and 1; bit 8
            // makes it negative. With step 7 and nibble 5: 0 + 7 + 1 = 8 is added, and the index
            // moves up by 4.
            int diff = step >> 3;
            if ((n & 4) != 0) diff += step;
            if ((n & 2) != 0) diff += step >> 1;
            if ((n & 1) != 0) diff += step >> 2;
            sample = Mathf.Clamp((n & 8) != 0 ? sample - diff : sample + diff, -32768, 32767);
            index = Mathf.Clamp(index + AdpcmIndex[n & 7], 0, 88);
            s[i] = sample / 32768f;
        }
        return s;
    }

    // A 3D source on a child object, linear rolloff, no doppler, output through the Sound Effects group.
    private static AudioSource Source(string label, AudioClip clip, Transform parent, float volume, float maxDistance)
    {
        // Parented with local position kept, so the sound follows the transform.
        var go = new GameObject("LobCorpItems " + label + " " + (clip ? clip.name : "?"));
        go.transform.SetParent(parent, false);
        var a = go.AddComponent<AudioSource>();
        a.clip = clip;
        a.volume = volume;
        a.spatialBlend = 1f;
        a.rolloffMode = AudioRolloffMode.Linear;
        a.minDistance = 1.5f;
        a.maxDistance = maxDistance;
        a.dopplerLevel = 0f;
        a.outputAudioMixerGroup = Mixer;
        return a;
    }

    internal static void Play(AudioClip clip, Transform follow, float volume = 1f, float maxDistance = 15f)
    {
        // A null clip does nothing; the source is destroyed 0.2 s after the clip ends.
        if (!clip) return;
        var a = Source("Sound", clip, follow, volume, maxDistance);
        a.Play();
        UnityEngine.Object.Destroy(a.gameObject, clip.length + 0.2f);
    }

    internal static AudioSource Loop(AudioClip clip, Transform follow, float volume = 1f, float maxDistance = 15f)
    {
        var a = Source("Loop", clip, follow, volume, maxDistance);
        a.loop = true;
        // Starting at a random point keeps several loops that start together out of step.
        if (clip) { a.time = UnityEngine.Random.Range(0f, clip.length); a.Play(); }
        return a;
    }

    private static AudioMixerGroup mixer;

    private static AudioMixerGroup Mixer
    {
        get
        {
            // Once found, the group is cached; while no AudioManager exists it stays null and is
            // looked up again on the next call.
            if (mixer || !AudioManager.instance || !AudioManager.instance.SoundMasterGroup) return mixer;
            var groups = AudioManager.instance.SoundMasterGroup.audioMixer.FindMatchingGroups("Sound Effects");
            // Falls back to the master group when no "Sound Effects" group exists.
            mixer = groups.Length > 0 ? groups[0] : AudioManager.instance.SoundMasterGroup;
            return mixer;
        }
    }

    internal static Material MakeMaterial(Material baseMat, string name, Texture2D albedo, float smoothness = 0.15f)
    {
        // Property names from several shader conventions are tried, and only those the shader has
        // are set.
        var m = baseMat ? new Material(baseMat) : new Material(Shader.Find("Standard"));
        m.name = name;
        foreach (string p in new[] { "_BaseTexture", "_MainTex", "_BaseMap", "_AlbedoTexture" })
            if (m.HasProperty(p)) m.SetTexture(p, albedo);
        foreach (string p in new[] { "_NormalTexture", "_BumpMap" })
            if (m.HasProperty(p)) m.SetTexture(p, null);
        foreach (string p in new[] { "_BaseColor", "_Color", "_AlbedoColor" })
            if (m.HasProperty(p)) m.SetColor(p, Color.white);

        foreach (string p in new[] { "_MetallicTexture", "_SmoothnessTexture", "_MetallicGlossMap", "_SpecGlossMap" })
            if (m.HasProperty(p)) m.SetTexture(p, null);
        // With the maps cleared, the keywords that read them are turned off too.
        m.DisableKeyword("_METALLICGLOSSMAP");
        m.DisableKeyword("_SPECGLOSSMAP");
        m.DisableKeyword("_NORMALMAP");
        if (m.HasProperty("_SmoothnessTextureChannel")) m.SetFloat("_SmoothnessTextureChannel", 0f);
        if (m.HasProperty("_GlossMapScale")) m.SetFloat("_GlossMapScale", 1f);
        if (m.HasProperty("_Metallic")) m.SetFloat("_Metallic", 0f);
        foreach (string p in new[] { "_Smoothness", "_Glossiness" })
            if (m.HasProperty(p)) m.SetFloat(p, smoothness);
        // Emission is turned off.
        if (m.HasProperty("_EmissionColor")) m.SetColor("_EmissionColor", Color.black);
        if (m.HasProperty("_EmissionTexture")) m.SetTexture("_EmissionTexture", null);
        if (m.HasProperty("_TilingX"))
        {
            m.SetFloat("_TilingX", 1f);
            m.SetFloat("_TilingY", 1f);
        }
        if (m.HasProperty("_OffsetX"))
        {
            m.SetFloat("_OffsetX", 0f);
            m.SetFloat("_OffsetY", 0f);
        }
        return m;
    }
}
