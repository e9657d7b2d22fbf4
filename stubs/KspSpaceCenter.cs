/*
 * Stand-in for the game's Space Center, editor, main menu and loading screen, written for this
 * plug-in: the Space Center's facilities and its camera (which places itself on its pivot each
 * frame), the editor with its facility, craft and cameras, the menu's scene, the loading-buffer
 * mask, the music, the sound settings and the localizer. The host builds their objects.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public enum EditorFacility { None = 0, VAB = 1, SPH = 2 }

/// <summary>The planetary system's setup, which knows the Space Center's facilities.</summary>
public class PSystemSetup : MonoBehaviour
{
    public class SpaceCenterFacility
    {
        public string name;
        public string facilityDisplayName;
        public Transform facilityTransform;
    }

    public static PSystemSetup Instance;
    public List<SpaceCenterFacility> SpaceCenterFacilities = new List<SpaceCenterFacility>();

    protected virtual void Awake() { Instance = this; }

    public SpaceCenterFacility GetSpaceCenterFacility(string facilityName)
    {
        return SpaceCenterFacilities.FirstOrDefault(f => f.name == facilityName);
    }
}

/// <summary>The Space Center's place on the home planet.</summary>
public class SpaceCenter : MonoBehaviour
{
    public static SpaceCenter Instance;
    public double Latitude, Longitude;

    protected virtual void Awake() { Instance = this; }
    protected virtual void OnDestroy() { if (Instance == this) Instance = null; }
}

/// <summary>
/// The Space Center's camera control: it stands on its pivot on the ground, turned by heading
/// and pitch, and keeps its CameraTransform (where the flight camera hangs) zoom metres back.
/// </summary>
public class SpaceCenterCamera2 : MonoBehaviour
{
    public Transform pivot;
    public float camHeading, camPitch = 0.3f, zoom = 400f;

    protected virtual void LateUpdate() { UpdateTransform(); }

    private void UpdateTransform()
    {
        if (pivot == null) return;
        transform.position = pivot.position;
        transform.rotation = pivot.rotation * Quaternion.AngleAxis(camHeading * Mathf.Rad2Deg, Vector3.up)
            * Quaternion.AngleAxis(camPitch * Mathf.Rad2Deg, Vector3.right);
        Transform ct = transform.Find("CameraTransform");
        if (ct != null) { ct.localPosition = Vector3.back * zoom; ct.localRotation = Quaternion.identity; }
    }
}

public static class EditorDriver
{
    public static EditorFacility editorFacility = EditorFacility.VAB;
}

public class ShipConstruct
{
    public string shipName;
}

public class EditorLogic : MonoBehaviour
{
    public static EditorLogic fetch;
    public ShipConstruct ship;

    protected virtual void Awake() { fetch = this; }
    protected virtual void OnDestroy() { if (fetch == this) fetch = null; }
}

public class EditorCamera : MonoBehaviour
{
    public static EditorCamera Instance;
    public Camera cam;

    protected virtual void Awake() { Instance = this; }
    protected virtual void OnDestroy() { if (Instance == this) Instance = null; }
}

/// <summary>The VAB's own camera control, which would move the editor camera.</summary>
public class VABCamera : MonoBehaviour { }

/// <summary>The SPH's own camera control, which would move the editor camera.</summary>
public class SPHCamera : MonoBehaviour { }

public class EditorBounds : MonoBehaviour
{
    public static EditorBounds Instance;
    public Bounds constructionBounds;

    protected virtual void Awake() { Instance = this; }
    protected virtual void OnDestroy() { if (Instance == this) Instance = null; }
}

/// <summary>The loading screen drawn while a scene loads: on while the buffer scene is in.</summary>
public class LoadingBufferMask : MonoBehaviour
{
    private static LoadingBufferMask Instance;
    public Camera camera;

    protected virtual void Awake() { Instance = this; }
    protected virtual void OnDestroy() { if (Instance == this) Instance = null; }

    protected virtual void Update()
    {
        if (camera != null) camera.enabled = HighLogic.LoadedScene == GameScenes.LOADINGBUFFER;
    }
}

/// <summary>The main menu, with the planet scene behind it.</summary>
public class MainMenu : MonoBehaviour
{
    public MainMenuEnvLogic envLogic;
}

public class MainMenuEnvLogic : MonoBehaviour
{
    public Camera landscapeCamera;
    public GameObject[] areas;
}

/// <summary>Turns its object about its own up axis: the menu planet's spin.</summary>
public class Rotato : MonoBehaviour
{
    public float speed = 0.5f;

    protected virtual void Update()
    {
        transform.localRotation = transform.localRotation * Quaternion.AngleAxis(speed * Time.deltaTime, Vector3.up);
    }
}

public class MusicLogic : MonoBehaviour
{
    public static MusicLogic fetch;
    public AudioSource audio1, audio2;

    protected virtual void Awake() { fetch = this; }
    protected virtual void OnDestroy() { if (fetch == this) fetch = null; }
}

public static class GameSettings
{
    public static float MASTER_VOLUME = 1f;
}

namespace KSP.Localization
{
    /// <summary>Looks up "#tag" strings in the loaded language; other text passes through.</summary>
    public static class Localizer
    {
        public static readonly Dictionary<string, string> Tags = new Dictionary<string, string>();

        public static string Format(string template)
        {
            return template != null && Tags.TryGetValue(template, out string s) ? s : template;
        }
    }
}

namespace KSP.UI.Screens
{
    /// <summary>A main menu button.</summary>
    public class TextProButton3D : MonoBehaviour { }
}

/// <summary>Keeps the game's sound at the master volume each frame.</summary>
public class VolumeNormalizer : MonoBehaviour
{
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    protected virtual void Update() { AudioListener.volume = GameSettings.MASTER_VOLUME; }
}

/// <summary>
/// A Space Center object the camera pivot was parked on: it remembers the transforms it took as
/// children and hands them back to itself.
/// </summary>
public class SurfaceObject : MonoBehaviour
{
    private Transform[] children = new Transform[0];
    private Transform trf;

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void ReturnToParent()
    {
        foreach (Transform c in children) if (c != trf) c.SetParent(trf, true);
    }
}
