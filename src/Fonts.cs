/*
 * Supplies two TextMeshPro font assets for the overlay, each built lazily from a raw alpha atlas
 * and a plain-text metrics file the first time Bold or Medium is read. Both getters call Ensure,
 * which waits until the game's own TMP font and its material exist, then loads whichever face is
 * still missing and caches it in a static field, so later reads do no file work. An exception from
 * either load sets a flag that stops all further attempts. Any face still null is replaced by the
 * game font. Load copies the game font's material, so the new asset renders through the same SDF
 * shader.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using UnityEngine;
using UnityEngine.UI;

namespace Seamless
{
    /// <summary>
    /// The overlay's two faces, Orbitron Bold and Medium, loaded from GameData/Seamless/Fonts and
    /// built into TextMeshPro font assets the first time one is asked for. When they cannot be
    /// loaded, the game's own font is used instead.
    /// </summary>
    internal static class Fonts
    {
        private static TMPro.TMP_FontAsset bold;
        private static TMPro.TMP_FontAsset medium;
        /// <summary>
        /// Once set, Ensure never tries again, so a bad file costs one warning rather than one per
        /// frame.
        /// </summary>
        private static bool failed;

        public static TMPro.TMP_FontAsset Bold
        {
            get
            {
                Ensure();
                // Gives the game font while Ensure is still waiting or after a failure; that can
                // itself be null when GameFont returns null.
                return bold != null ? bold : GameFont();
            }
        }

        public static TMPro.TMP_FontAsset Medium
        {
            get
            {
                Ensure();
                return medium != null ? medium : GameFont();
            }
        }

        /// <summary>The game's own face, for when Orbitron is not usable.</summary>
        public static TMPro.TMP_FontAsset GameFont()
        {
            // An exception here yields null, which Ensure treats as "not ready yet" rather than as
            // a failure.
            try { return UISkinManager.TMPFont; } catch { return null; }
        }

        private static void Ensure()
        {
            // Returns at once after both faces are built or after a failure, so the getters stay
            // cheap from then on.
            if (failed || (bold != null && medium != null)) return;

            var game = GameFont();
            // Load copies game.material, so it cannot run before that material exists; returning
            // without setting failed lets the next getter call retry.
            if (game == null || game.material == null) return;  // not built yet; try again next frame

            try
            {
                string dir = Path.Combine(KSPUtil.ApplicationRootPath, "GameData/Seamless/Fonts");
                // Each face is loaded only while it is still null, so if Bold loads and Medium
                // throws, Bold is kept.
                if (bold == null) bold = Load(Path.Combine(dir, "Orbitron-Bold"), game);
                if (medium == null) medium = Load(Path.Combine(dir, "Orbitron-Medium"), game);
            }
            catch (Exception ex)
            {
                failed = true;
                Log.Warn("Orbitron fonts not loaded, using the game font: " + ex.Message);
            }
        }

        /// <summary>
        /// Builds a font asset from the bundled atlas (width and height as two 32-bit integers,
        /// then one alpha byte per pixel) and a plain-text file of the font's metrics. Glyph lines
        /// hold, separated by spaces: id, atlas x, atlas y, width, height, x offset, y offset and
        /// advance.
        /// </summary>
        private static TMPro.TMP_FontAsset Load(string basePath, TMPro.TMP_FontAsset game)
        {
            byte[] data = File.ReadAllBytes(basePath + ".atlas");
            int w = BitConverter.ToInt32(data, 0);
            int h = BitConverter.ToInt32(data, 4);
            // The file must be exactly an 8-byte header plus one byte per pixel: a 512 by 512
            // atlas needs 8 + 262144 = 262152 bytes.
            if (w <= 0 || h <= 0 || data.Length != 8 + w * h) throw new Exception("bad atlas " + basePath);

            var raw = new byte[w * h];
            Buffer.BlockCopy(data, 8, raw, 0, raw.Length);

            // Alpha8 holds one byte per pixel, matching the file; no mipmaps, linear colour space.
            var atlas = new Texture2D(w, h, TextureFormat.Alpha8, false, true);
            atlas.name = Path.GetFileName(basePath) + " Atlas";
            atlas.filterMode = FilterMode.Bilinear;
            atlas.wrapMode = TextureWrapMode.Clamp;
            atlas.LoadRawTextureData(raw);
            // Uploads the pixels without mipmaps and makes the texture non-readable, dropping its
            // CPU copy.
            atlas.Apply(false, true);
            atlas.hideFlags = HideFlags.DontUnloadUnusedAsset;

            var face = new TMPro.FaceInfo { Scale = 1f, Baseline = 0f };
            var glyphs = new List<TMPro.TMP_Glyph>();
            var kerning = new TMPro.KerningTable();
            // Stays 10 if the metrics file has no GradientScale line.
            float gradientScale = 10f;
            var ci = CultureInfo.InvariantCulture;

            foreach (string line in File.ReadAllLines(basePath + ".metrics"))
            {
                // Blank and '#' lines are skipped, and unknown keys fall through the switch; a
                // malformed number or a short line throws, which Ensure catches.
                if (line.Length == 0 || line[0] == '#') continue;
                var f = line.Split(' ');
                switch (f[0])
                {
                    // Substring(5) keeps everything after "name ", so a name containing spaces
                    // survives the split.
                    case "name": face.Name = line.Substring(5); break;
                    case "face":
                        // A face line reads "face Key value"; the value is parsed before the key
                        // is checked, so even an unknown key needs a valid number.
                        float v = float.Parse(f[2], ci);
                        switch (f[1])
                        {
                            case "PointSize": face.PointSize = v; break;
                            case "AtlasWidth": face.AtlasWidth = v; break;
                            case "AtlasHeight": face.AtlasHeight = v; break;
                            case "Ascender": face.Ascender = v; break;
                            case "Descender": face.Descender = v; break;
                            case "LineHeight": face.LineHeight = v; break;
                            case "CapHeight": face.CapHeight = v; break;
                            case "Underline": face.Underline = v; break;
                            case "UnderlineThickness": face.UnderlineThickness = v; break;
                            case "Padding": face.Padding = v; break;
                            case "GradientScale": gradientScale = v; break;
                        }
                        break;
                    case "glyph":
                        glyphs.Add(new TMPro.TMP_Glyph
                        {
                            id = int.Parse(f[1], ci), x = float.Parse(f[2], ci), y = float.Parse(f[3], ci),
                            width = float.Parse(f[4], ci), height = float.Parse(f[5], ci),
                            xOffset = float.Parse(f[6], ci), yOffset = float.Parse(f[7], ci),
                            xAdvance = float.Parse(f[8], ci), scale = 1f,
                        });
                        break;
                    case "kern":
                        kerning.AddKerningPair(uint.Parse(f[1], ci), uint.Parse(f[2], ci), float.Parse(f[3], ci));
                        break;
                }
            }
            // Metrics the file does not give are derived: a CapHeight of 40 gives a CenterLine of
            // 20 and a strikethrough of 16.
            face.CenterLine = face.CapHeight * 0.5f;
            face.SuperscriptOffset = face.Ascender;
            face.SubscriptOffset = face.Underline;
            face.SubSize = 0.5f;
            face.strikethrough = face.CapHeight * 0.4f;
            face.strikethroughThickness = face.UnderlineThickness;

            // Start from the game font's material, switch off the effects this face does not use,
            // and put in the atlas and its metrics.
            var mat = new Material(game.material);
            mat.name = Path.GetFileName(basePath) + " Material";
            foreach (string k in new[] { "OUTLINE_ON", "UNDERLAY_ON", "UNDERLAY_INNER", "GLOW_ON", "BEVEL_ON" })
                mat.DisableKeyword(k);
            mat.SetTexture("_MainTex", atlas);
            // SetFloat skips any property the game font's shader lacks.
            SetFloat(mat, "_TextureWidth", w);
            SetFloat(mat, "_TextureHeight", h);
            SetFloat(mat, "_GradientScale", gradientScale);
            SetFloat(mat, "_FaceDilate", 0f);
            SetFloat(mat, "_OutlineWidth", 0f);
            SetFloat(mat, "_OutlineSoftness", 0f);
            SetFloat(mat, "_WeightNormal", 0f);
            SetFloat(mat, "_WeightBold", 0.5f);
            SetFloat(mat, "_Sharpness", 0f);
            mat.hideFlags = HideFlags.DontUnloadUnusedAsset;

            // If recomputing the shader ratios throws, the material keeps the values set above.
            try { TMPro.ShaderUtilities.UpdateShaderRatios(mat); } catch { }

            var asset = ScriptableObject.CreateInstance<TMPro.TMP_FontAsset>();
            asset.name = Path.GetFileName(basePath);
            asset.hideFlags = HideFlags.DontUnloadUnusedAsset;
            asset.fontAssetType = TMPro.TMP_FontAsset.FontAssetTypes.SDF;
            asset.atlas = atlas;
            asset.material = mat;
            asset.AddFaceInfo(face);
            asset.AddGlyphInfo(glyphs.ToArray());
            asset.AddKerningInfo(kerning);
            // Builds the asset's lookup tables from the face, glyph and kerning data added just
            // before, so it has to follow them.
            asset.ReadFontDefinition();
            // Characters absent from the atlas are drawn from the game font.
            asset.fallbackFontAssets = new List<TMPro.TMP_FontAsset> { game };

            Log.Info("font " + asset.name + ": " + glyphs.Count + " glyphs, atlas " + w + "x" + h);
            return asset;
        }

        private static void SetFloat(Material m, string prop, float v)
        {
            if (m.HasProperty(prop)) m.SetFloat(prop, v);
        }
    }
}
