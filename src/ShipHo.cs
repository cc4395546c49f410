/*
 * Hosts a Direct3D game on the sample framework. Main connects the device events, frame callbacks
 * and window procedure to one instance, reads the display settings, creates the device and runs
 * the loop, and saves the profile and configuration when it ends. Each frame, OnFrameMove first
 * preloads one resource at a time behind a loading screen that stays up for at least five seconds.
 * After that it updates the current scene, camera, sound and network engine, and OnFrameRender
 * draws whichever of the two the flags select. While the HUD is shown, window messages go to the
 * dialogs; while it is hidden, they steer the player controller and camera. Device-bound sprites,
 * fonts and textures are built in the reset handler and released in the lost handler, so a reset
 * must happen before any frame is drawn.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Microsoft.DirectX;
using Microsoft.DirectX.Direct3D;
using Microsoft.Samples.DirectX.UtilityToolkit;

using Font = Microsoft.DirectX.Direct3D.Font;
using MessageBox = ShipHo.UI.MessageBox;
using FileDialog = ShipHo.UI.FileDialog;
using NativeMethods = Microsoft.Samples.DirectX.UtilityToolkit.NativeMethods;
using ShipHo.Common;
using System.Collections;
using ShipHo.Util;
using ShipHo.Gameplay;
using ShipHo.UI;

namespace ShipHo
{
  /// <summary>
  /// One instance is built in Main and receives the device, frame, window-message and cursor
  /// callbacks wired there.
  /// </summary>
  public class ShipHo : IFrameworkCallback, IDeviceCreation, ICursorCallback
  {
    private const int ToggleFullscreen = 1;
    private const int ToggleReference = 3;
    private const int ChangeDevice = 4;

    /// <summary>
    /// With Debug false, PreloadResources is true, so OnFrameMove takes the loading-screen path.
    /// Setting Debug true skips preloading and turns on the per-frame camera debug line.
    /// </summary>
    public static readonly bool Debug = false;
    public static readonly bool PreloadResources = !Debug;


    /// <summary>
    /// Created in InitializeApplication. OnMsgProc feeds it clicks and mouse direction while the
    /// HUD is hidden, so it must exist before the first such message.
    /// </summary>
    private LocalHumanController playerController;
    /// <summary>
    /// Handed to each replacement ship in Profile_ProfileChanged as its primary controller.
    /// </summary>
    private MoveToPositionController moveInController;
    private TitleScene titleScene = new TitleScene();

    /// <summary>
    /// The scene that OnFrameMove updates and RenderScene draws. It is either titleScene or the
    /// scene of the game in progress, and Game_CurrentGameChanged switches between them.
    /// </summary>
    private Scene scene;
    private Microsoft.DirectX.Direct3D.Sprite menuSprite = null;
    /// <summary>
    /// True while the menus and dialogs are drawn and take input. False during play, when input
    /// goes to the player controller and the compass and hearts are drawn instead; Escape toggles
    /// it.
    /// </summary>
    private bool showHud = true;
    
    /// <summary>
    /// Updated every scene frame but drawn only while the HUD is hidden.
    /// </summary>
    private Compas compas = new Compas();

    #region preloading instance variables

    /// <summary>
    /// This and the loading textures below are fetched in OnResetDevice; only this one and the
    /// sprites are released by name in OnLostDevice.
    /// </summary>
    private Microsoft.DirectX.Direct3D.Texture shiphoTexture;
    private Microsoft.DirectX.Direct3D.Texture loadingOutlineTexture;
    private Microsoft.DirectX.Direct3D.Texture loadingBarTexture;
    private Microsoft.DirectX.Direct3D.Texture loadingBackground;
    private Microsoft.DirectX.Direct3D.Texture nfLogo;
    private Microsoft.DirectX.Direct3D.Texture loadingDYK;
    /// <summary>
    /// Played while resources preload. Once the scene runs, OnFrameMove fades it out and stops it.
    /// </summary>
    private Microsoft.DirectX.AudioVideoPlayback.Audio loadingBackgroundSound;

    /// <summary>
    /// Starts as the assembly's full name and is overwritten each frame only when Debug is on and
    /// the camera is attached.
    /// </summary>
    private string debugLine = System.Reflection.Assembly.GetExecutingAssembly().FullName;

    /// <summary>
    /// Tip lines read in InitializeApplication. One is chosen at random for the loading screen, so
    /// the list needs at least one line.
    /// </summary>
    private ArrayList didYouKnowLines;
    private string didYouKnowLine = "";
    private System.Random rand = new System.Random();

    /// <summary>
    /// Together with renderLoadingScreen, this decides what OnFrameRender draws. OnFrameMove keeps
    /// exactly one of the two set.
    /// </summary>
    private bool renderScene = false;
    private bool renderLoadingScreen = true;
    /// <summary>
    /// appTime at which the loading sound last started. With preloadMinDuration, in seconds, it
    /// keeps the loading screen up for at least five seconds after that point, even when loading
    /// finishes sooner.
    /// </summary>
    private double preloadStart = 0;
    private double preloadMinDuration = 5;
    /// <summary>
    /// Set when the loading screen is left, so later frames pass the wait test at once.
    /// </summary>
    private bool preloadDone = false;

    #endregion

    #region network instance variables

    /// <summary>
    /// Frame time gathered since the last network update. After each update only one interval is
    /// subtracted and the remainder is kept.
    /// </summary>
    private float networkUpdateTimer = 0f;
    private float networkUpdateInterval = 0.01675f; //this equals a 60Hz update rate

    #endregion

    #region microsoft supplied controls

    private Framework sampleFramework = null;
    private Microsoft.DirectX.Direct3D.Font statsFont = null;
    private Microsoft.DirectX.Direct3D.Font overlayFont = null;
    private Microsoft.DirectX.Direct3D.Sprite textSprite = null;
    private Microsoft.DirectX.Direct3D.Sprite overlaySprite = null;

    #endregion

    #region game central state

    private GameCamera camera = new GameCamera();
    private Game currentGame;
    
    #endregion

    #region ui control instance variables

    private MainMenuDialog mainMenu = null;
    private NetworkGameDialog networkDialog = null;
    private ProfilesDialog profilesDialog = null;
    private CreateProfileDialog createProfileDialog = null;
    private OptionsDialog optionsDialog = null;
    private FileDialog fileDialog = null;
    private MessageBox messageBox = null;

    #endregion

    #region perperties
    /// <summary>
    /// Two directory levels above the executable's folder, with a trailing backslash. For a startup
    /// path of Game\bin\Release, GetParent gives Game\bin, Parent gives Game, and the result is
    /// "Game\".
    /// </summary>
    public static string RootPath
    {
        get { return System.IO.Directory.GetParent(Application.StartupPath).Parent.FullName + "\\"; }
    }

    /// <summary>
    /// Each read draws a new float in [0, 1) from the shared generator.
    /// </summary>
    private float Random
    {
        get
        {
            return (float)rand.NextDouble();
        }
    }
    #endregion

    /// <summary>
    /// Builds all seven dialogs up front. The profiles, create-profile and options dialogs receive
    /// the main menu, and create-profile also receives the profiles dialog. Positions and sizes are
    /// set later in OnResetDevice, once the back-buffer size is known.
    /// </summary>
    public ShipHo(Framework f)
    {
      sampleFramework = f;

      this.mainMenu = new MainMenuDialog(this.sampleFramework);
      this.networkDialog = new NetworkGameDialog(this.sampleFramework);
      this.messageBox = new MessageBox(this.sampleFramework);
      this.profilesDialog = new ProfilesDialog(this.sampleFramework, this.mainMenu);
      this.createProfileDialog = new CreateProfileDialog(this.sampleFramework, this.mainMenu, this.profilesDialog);
      this.optionsDialog = new OptionsDialog(this.sampleFramework, this.mainMenu);
      this.fileDialog = new FileDialog(this.sampleFramework);
    }

    /// <summary>
    /// Accepts an adapter format only if it supports X8R8G8B8 render-target textures with
    /// post-pixel-shader blending. The back-buffer format and windowed flag are not consulted.
    /// </summary>
    public bool IsDeviceAcceptable(Microsoft.DirectX.Direct3D.Caps caps, Microsoft.DirectX.Direct3D.Format adapterFormat, Microsoft.DirectX.Direct3D.Format backBufferFormat, bool windowed)
    {
      if (!Manager.CheckDeviceFormat(caps.AdapterOrdinal, caps.DeviceType,
                adapterFormat, Usage.QueryPostPixelShaderBlending | Usage.RenderTarget, ResourceType.Textures, Format.X8R8G8B8))
      {
        return false;
      }
      
      return true;
    }

    /// <summary>
    /// Chooses how the device is created: the vertex-processing mode, an optional pure device, the
    /// strongest supported multisampling, and presentation synced to the display.
    /// </summary>
    public void ModifyDeviceSettings(DeviceSettings settings, Microsoft.DirectX.Direct3D.Caps caps)
    {
      // Hardware vertex processing needs both hardware transform and lighting and vertex shader
      // 1.1 or newer. If either is missing, software processing is used.
      if ((caps.DeviceCaps.SupportsHardwareTransformAndLight) && (caps.VertexShaderVersion >= new Version(1, 1)))
        settings.BehaviorFlags = CreateFlags.HardwareVertexProcessing;
      else
        settings.BehaviorFlags = CreateFlags.SoftwareVertexProcessing;

      // A pure device is requested only on top of hardware vertex processing.
      if (caps.DeviceCaps.SupportsPureDevice && ((settings.BehaviorFlags & CreateFlags.HardwareVertexProcessing) != 0))
        settings.BehaviorFlags |= CreateFlags.PureDevice;

      // Listed strongest first, so the loop keeps the first type the adapter accepts. For example,
      // a card that supports four samples but not six or eight ends with FourSamples.
      MultiSampleType[] types = new MultiSampleType[] {
        MultiSampleType.EightSamples,
        MultiSampleType.SixSamples,
        MultiSampleType.FourSamples,
        MultiSampleType.TwoSamples,
        MultiSampleType.None };

      foreach (MultiSampleType type in types)
      {
        // Each candidate is checked on adapter 0 against the chosen device type, adapter format
        // and windowed mode.
        if (Manager.CheckDeviceMultiSampleType(0, settings.DeviceType, settings.AdapterFormat, settings.presentParams.Windowed, type))
        {
          settings.presentParams.MultiSample = type;
          break;
        }
      }

      // PresentInterval.One waits for one vertical retrace per present, which caps the frame rate
      // at the display refresh rate.
      settings.presentParams.PresentationInterval = PresentInterval.One;
      if (settings.DeviceType == DeviceType.Reference)
      {
        Utility.DisplaySwitchingToRefWarning(this.sampleFramework, "Ship Ho!");
      }
    }

    /// <summary>
    /// Sets the camera's starting view of the title scene. Game_CurrentGameChanged restores the
    /// same target and position when a game ends.
    /// </summary>
    private void OnCreateDevice(object sender, DeviceEventArgs e)
    {
      this.camera.Target = new Vector3(0, 50, 0);
      this.camera.Position = new Vector3(65, 65, 200);
    }

    /// <summary>
    /// Rebuilds everything tied to the device after it is created or reset: fonts, sprites, dialog
    /// layout, sampler filters, lights, blend and fog states, loading textures, and the scene,
    /// compass and particle resources. OnLostDevice releases these, so the two must change
    /// together.
    /// </summary>
    private void OnResetDevice(object sender, DeviceEventArgs e)
    {
      this.statsFont = ResourceCache.GetGlobalInstance().CreateFont(e.Device, 12, 0, FontWeight.Normal, 1, false,
          CharacterSet.Default, Precision.Default, FontQuality.Default,
          PitchAndFamily.DefaultPitch, "Arial");

      this.overlayFont = ResourceCache.GetGlobalInstance().CreateFont(e.Device, 16, 0, FontWeight.Bold, 1, false,
          CharacterSet.Default, Precision.TT, FontQuality.Default,
          PitchAndFamily.DefaultPitch, "Verdana");

      SurfaceDescription desc = e.BackBufferDescription;

      this.textSprite = new Sprite(e.Device);
      this.menuSprite = new Sprite(e.Device);
      this.overlaySprite = new Sprite(e.Device);

      // The main menu spans the full width in a 50 px strip whose top sits 75 px above the bottom
      // edge.
      mainMenu.SetLocation(0, desc.Height - 75);
      mainMenu.SetSize(desc.Width, 50);
      mainMenu.Reset();

      // Centred: on a 640x480 back buffer, the 400x250 dialog sits at (120, 115). The next three
      // dialogs use the same layout.
      networkDialog.SetLocation((desc.Width-400)/2, (desc.Height-250)/2);
      networkDialog.SetSize(400, 250);
      networkDialog.Reset();

      profilesDialog.SetLocation((desc.Width - 400) / 2, (desc.Height - 250) / 2);
      profilesDialog.SetSize(400, 250);
      profilesDialog.Reset();

      createProfileDialog.SetLocation((desc.Width - 400) / 2, (desc.Height - 250) / 2);
      createProfileDialog.SetSize(400, 250);
      createProfileDialog.Reset();

      optionsDialog.SetLocation((desc.Width - 400) / 2, (desc.Height - 250) / 2);
      optionsDialog.SetSize(400, 250);
      optionsDialog.Reset();

      fileDialog.SetLocation((desc.Width - 300) / 2, (desc.Height - 300) / 2);
      fileDialog.SetSize(350, 300);
      fileDialog.Reset();

      // Centred the same way: at 640x480, the 300x150 box sits at (170, 165).
      messageBox.SetLocation((desc.Width - 300) / 2, (desc.Height - 150) / 2);
      messageBox.SetSize(300, 150);
      messageBox.Reset();

      // Each linear filter is set only if the device reports support for it; otherwise the sampler
      // keeps its current filter.
      if (e.Device.DeviceCaps.TextureFilterCaps.SupportsMinifyLinear)
        e.Device.SamplerState[0].MinFilter = TextureFilter.Linear;

      if (e.Device.DeviceCaps.TextureFilterCaps.SupportsMagnifyLinear)
        e.Device.SamplerState[0].MagFilter = TextureFilter.Linear;

      if (e.Device.DeviceCaps.TextureFilterCaps.SupportsMipMapLinear)
        e.Device.SamplerState[0].MipFilter = TextureFilter.Linear;

      // The resource manager is reset before the GetTexture and GetAudio calls below use it.
      ResourceManager.DefaultManager.Reset(e.Device);

      // A white key light along (1,-1,1) and a dark gray fill light along the exact opposite
      // direction. Faces turned away from the key light still get the fill.
      e.Device.Lights[0].Type = LightType.Directional;
      e.Device.Lights[0].Diffuse = Color.White;
      e.Device.Lights[0].Direction = new Vector3(1,-1,1);
      e.Device.Lights[0].Enabled = true;
      e.Device.Lights[0].Update();

      e.Device.Lights[1].Type = LightType.Directional;
      e.Device.Lights[1].Diffuse = Color.DarkGray;
      e.Device.Lights[1].Direction = new Vector3(-1,1,-1);
      e.Device.Lights[1].Enabled = true;
      e.Device.Lights[1].Update();

      e.Device.RenderState.Lighting = true;

      // Source alpha over inverse source alpha gives ordinary translucent blending.
      e.Device.RenderState.SourceBlend = Blend.SourceAlpha;
      e.Device.RenderState.DestinationBlend = Blend.InvSourceAlpha;

      SetupFog(e.Device);

      shiphoTexture = ResourceManager.DefaultManager.GetTexture("shipho.png");
      loadingOutlineTexture = ResourceManager.DefaultManager.GetTexture("loading-outline.png");
      loadingBarTexture = ResourceManager.DefaultManager.GetTexture("loading-bar.png");
      loadingBackground = ResourceManager.DefaultManager.GetTexture("loading-background.png");
      nfLogo = ResourceManager.DefaultManager.GetTexture("nfgs.png");
      loadingDYK = ResourceManager.DefaultManager.GetTexture("loading-dyk.png");
      loadingBackgroundSound = ResourceManager.DefaultManager.GetAudio("loading-bgsound.wma");

      // Needs scene to be set already; InitializeApplication does this before Main creates the
      // device.
      this.scene.Reset(e.Device);
      this.compas.Reset(e.Device);
      ParticleEngine.DefaultEngine.Reset(e.Device);
    }

    /// <summary>
    /// Exponential-squared table fog in light sky blue. The visible share is
    /// 1/e^((distance×0.0005)²): about 37% at 2000 units and under 2% at 4000.
    /// </summary>
    private void SetupFog(Microsoft.DirectX.Direct3D.Device device)
    {
      device.RenderState.FogEnable = true;
      device.RenderState.FogColor = Color.LightSkyBlue;
      device.RenderState.FogDensity = .0005f;
      device.RenderState.FogTableMode = FogMode.ExponentSquared;
    }
    
    /// <summary>
    /// Releases what OnResetDevice created so the device can be reset. The fonts are disposed
    /// without a null test, so a reset must have run before this is called.
    /// </summary>
    private void OnLostDevice(object sender, EventArgs e)
    {
      if (this.textSprite != null)
      {
        this.textSprite.Dispose();
        this.textSprite = null;
      }
      if (this.overlaySprite != null)
      {
        this.overlaySprite.Dispose();
        this.overlaySprite = null;
      }
      if (this.menuSprite != null)
      {
        this.menuSprite.Dispose();
        this.menuSprite = null;
      }
      if (shiphoTexture != null)
      {
          shiphoTexture.Dispose();
          shiphoTexture = null;
      }

      this.statsFont.Dispose();
      this.overlayFont.Dispose();

      compas.Dispose();
      scene.Dispose();
      // The title scene is released here even while a game scene is current, because it is reused
      // when the game ends.
      titleScene.Dispose();
      ParticleEngine.DefaultEngine.Dispose();
      ResourceManager.DefaultManager.Dispose();
    }

    private void OnDestroyDevice(object sender, EventArgs e)
    {
    }

    /// <summary>
    /// Each frame does one of two things. Until preloading completes, it loads one resource and
    /// keeps the loading screen up. After that, it leaves the loading screen once, then updates the
    /// scene, sound fade and networking.
    /// </summary>
    public void OnFrameMove(Microsoft.DirectX.Direct3D.Device device, double appTime, float elapsedTime)
    {
        // ShutDown only sets this flag; the framework is told to shut down here, at the start of
        // the next frame move.
        if (mainMenu.ShouldExitApplication) sampleFramework.Shutdown();

        // Preloading counts as done when it is disabled or when the resource manager reports that
        // everything is loaded.
        if (!PreloadResources || ResourceManager.DefaultManager.ResourcesPreloaded)
        {
            if (this.renderLoadingScreen)
            {
                // If loading finishes 2 s after the sound started, this block waits until appTime
                // passes preloadStart + 5, then runs once, because it clears renderLoadingScreen.
                if (this.preloadDone || appTime - this.preloadStart > this.preloadMinDuration)
                {
                    this.renderScene = true;
                    this.renderLoadingScreen = false;
                    this.preloadDone = true;

                    #region set currentProfile

                    // Reactivates the profile name that Profile_ProfileChanged stored under this
                    // key. A missing key yields null and no profile is activated.
                    string activeProfileName = Configuration.Current.GetString("ShipHo.Gameplay.Profile.ActiveProfileName", null);
                    if (activeProfileName != null)
                        Profile.Activate(activeProfileName);

                    #endregion

                    #region UpdateCheck

                    UpdateCheck updateCheck = new UpdateCheck(this);
                    updateCheck.CheckForUpdate();
                    
                    #endregion
                }
            }

            if (this.renderScene)
            {
                #region scene reset

                // A scene swapped in by Game_CurrentGameChanged has not been reset against the
                // device yet, so it is reset before its first update.
                if (scene != null && !scene.HasBeenReset)
                    scene.Reset(device);

                #endregion

                #region update scene
                // The scene, camera, sound mixer and compass all update from one snapshot of the
                // camera and time. The scene moves before the camera follows it.
                SceneInformation si = new SceneInformation(this.camera, elapsedTime, appTime);
                this.scene.Update(si);
                this.camera.Update(si);
                SoundMixer.DefaultMixer.Update(si);
                this.compas.Update(si);
                if (Debug && this.camera.Attached)
                    this.debugLine = this.camera.AttachedEntity.Position.ToString().Replace("\n", " ") + " - speed: " + this.camera.AttachedEntity.MeasuredSpeed + " / " + this.camera.AttachedEntity.CurrentSpeed
                        + " - CamTarget distance: " + this.camera.CurrentDistance + " / " + this.camera.TargetDistance;
                #endregion

                #region loadingBackgroundSound voluming/stacking

                // Fades the loading sound. Volume, in hundredths of a decibel, drops by 2000 per
                // second, so from 0 it reaches -5000 after 2.5 s and is then stopped. If setting
                // the volume throws, the sound stops at once.
                if (loadingBackgroundSound.Playing)
                {
                    if (loadingBackgroundSound.Volume > -5000)
                        try
                        {
                            loadingBackgroundSound.Volume -= (int)(elapsedTime * 2000.0f);
                        }
                        catch
                        {
                            loadingBackgroundSound.Stop();
                        }
                    else
                        loadingBackgroundSound.Stop();
                }

                #endregion

                #region networking

                // A 0.05 s frame lifts the timer above 0.01675 and runs one update, leaving
                // 0.03325. Any backlog is worked off at one update per following frame.
                this.networkUpdateTimer += si.FrameTime;
                if (this.networkUpdateTimer > this.networkUpdateInterval)
                {
                    this.networkUpdateTimer -= this.networkUpdateInterval;

                    NetPlay.NetworkEngine.DefaultEngine.Update(si);
                }

                #endregion
            }

        }
        else
        {
            // Runs on the first loading frame, and again whenever the sound ends before loading
            // finishes. Each time it picks a new tip and restarts the minimum wait.
            if (!this.loadingBackgroundSound.Playing)
            {
                // Random in [0,1) is scaled by Count-1 and rounded, giving an index from 0 to
                // Count-1. With 5 tips, 0.9 gives 3.6, which rounds to 4.
                this.didYouKnowLine = (string) this.didYouKnowLines[(int) Math.Round(this.Random * (this.didYouKnowLines.Count - 1))];
                SetCursor(System.Windows.Forms.Cursors.AppStarting);
                loadingBackgroundSound.Play();
                this.preloadStart = appTime;
            }
            // Loads exactly one resource per frame, so the progress bar redraws between loads.
            ResourceManager.DefaultManager.PreloadNextResource();
            if (ResourceManager.DefaultManager.ResourcesPreloaded)
            {
                // Ambient water and gull sounds are added once, on the frame preloading completes.
                // Both gulls are set to volume -1000, and the cursor returns to an arrow.
                SoundMixer.DefaultMixer.AddAmbientSound("water.wma");
                SoundMixer.DefaultMixer.AddRandomSound("gull-high.wav",5f,10f).Audio.Volume=-1000;
                SoundMixer.DefaultMixer.AddRandomSound("gull-low.wav",7f,11f).Audio.Volume=-1000;
                SetCursor(System.Windows.Forms.Cursors.Arrow);
            }
            // Keeps the loading screen selected until the branch above switches it off.
            this.renderScene = false;
            this.renderLoadingScreen = true;
        }
    }

    public void OnFrameRender(Microsoft.DirectX.Direct3D.Device device, double appTime, float elapsedTime)
    {
        if (this.renderScene)
        {
            RenderScene(device, appTime, elapsedTime);
        }
        if (this.renderLoadingScreen)
        {
            RenderLoadingScreen(device, appTime, elapsedTime);
        }
    }

    /// <summary>
    /// Draws the loading screen in screen pixels. A background strip runs along the bottom, the
    /// banner stretches over the top quarter, and the progress bar sits at 40% height. The tip
    /// strip and logo sit in the bottom 64 px, with the tip text drawn last.
    /// </summary>
    private void RenderLoadingScreen(Microsoft.DirectX.Direct3D.Device device, double appTime, float elapsedTime)
    {
        device.Clear(ClearFlags.Target | ClearFlags.ZBuffer, Color.FromArgb(92, 211, 253), 1.0f, 0);
        //BEGIN SCENE
        device.BeginScene();
        menuSprite.Begin(SpriteFlags.AlphaBlend);
        menuSprite.Draw2D(loadingBackground, new Rectangle(0, 0, 2048, 256), new SizeF(2048f, 256f), new PointF(0, sampleFramework.BackBufferSurfaceDescription.Height - 256), Color.White);

        menuSprite.Draw2D(shiphoTexture, new Rectangle(0, 0, 1024, 256), new SizeF(sampleFramework.BackBufferSurfaceDescription.Width, 0.25f * sampleFramework.BackBufferSurfaceDescription.Height), new PointF(0, 0), Color.White);

        menuSprite.Draw2D(loadingOutlineTexture, new Rectangle(0, 0, 256, 128), new SizeF(128f, 64f), new PointF((sampleFramework.BackBufferSurfaceDescription.Width - 128) / 2, 0.4f * sampleFramework.BackBufferSurfaceDescription.Height), Color.White);
        // The bar grows from 0 to 110 px with the share of resources loaded; 30 of 60 gives 55 px.
        // It starts at half the width minus 55, so the full bar is centred within the 128 px
        // outline.
        float barSize = 110f * ResourceManager.DefaultManager.CurrentPreloadIndex / ResourceManager.DefaultManager.ResourcesToPreload;
        menuSprite.Draw2D(loadingBarTexture, new Rectangle(17, 0, 237, 128), new SizeF(barSize, 64f), new PointF((sampleFramework.BackBufferSurfaceDescription.Width) / 2 - 55, 0.4f * sampleFramework.BackBufferSurfaceDescription.Height - 0.5f), Color.White);
        menuSprite.Draw2D(loadingDYK, new Rectangle(0, 0, 2048, 64), new SizeF(2048f, 64f), new PointF(0, sampleFramework.BackBufferSurfaceDescription.Height - 64), Color.White);
        menuSprite.Draw2D(nfLogo, new Rectangle(0, 0, 128, 64), new SizeF(128f, 64f), new PointF(sampleFramework.BackBufferSurfaceDescription.Width - 128, sampleFramework.BackBufferSurfaceDescription.Height - 64), Color.White);

        menuSprite.End();

        TextHelper text = new TextHelper(this.statsFont, this.textSprite, 15);
        text.Begin();
        // The tip text starts 18 px above the bottom edge, inside the 64 px tip strip.
        text.SetInsertionPoint(5, sampleFramework.BackBufferSurfaceDescription.Height - 18);
        text.SetForegroundColor(Color.Black);
        text.DrawTextLine(this.didYouKnowLine);
        text.End();

        device.EndScene();
    }

    /// <summary>
    /// Prepare runs before Clear and BeginScene. beginScene records whether BeginScene succeeded,
    /// so the finally block calls EndScene only in that case. An exception stops drawing for this
    /// frame but does not end the application.
    /// </summary>
    private void RenderScene(Microsoft.DirectX.Direct3D.Device device, double appTime, float elapsedTime)
    {
        this.scene.Prepare(device);

        bool beginScene = false;

        device.Clear(ClearFlags.Target | ClearFlags.ZBuffer, Color.White, 1.0f, 0);

        try
        {
            device.BeginScene();

            beginScene = true;

            // The view and projection come from the camera updated in OnFrameMove.
            device.Transform.View = this.camera.ViewMatrix;
            device.Transform.Projection = this.camera.ProjectionMatrix;

            this.scene.Render(device);

            // The overlay is drawn over the 3D scene and beneath the HUD.
            RenderOverlay();

            if (showHud)
            {

                RenderText();

                this.mainMenu.OnRender(elapsedTime);
                // At most one sub-dialog is drawn. The file dialog and message box come after it,
                // so they appear on top.
                switch (this.mainMenu.SubDialogShowing)
                {
                    case MainMenuSubDialog.Network:
                        this.networkDialog.OnRender(elapsedTime);
                        break;
                    case MainMenuSubDialog.ProfilesList:
                        this.profilesDialog.OnRender(elapsedTime);
                        break;
                    case MainMenuSubDialog.CreateProfile:
                        this.createProfileDialog.OnRender(elapsedTime);
                        break;
                    case MainMenuSubDialog.Options:
                        this.optionsDialog.OnRender(elapsedTime);
                        break;
                }
                if (this.fileDialog.Visible)
                    this.fileDialog.OnRender(elapsedTime);
                if (this.messageBox.Visible)
                    this.messageBox.OnRender(elapsedTime);
            }
            else
            {
                this.compas.Render(sampleFramework.DeviceSettings.presentParams.BackBufferWidth, sampleFramework.DeviceSettings.presentParams.BackBufferHeight);
            }
        }
        catch
        {
            //just dont draw any more scenes, there is a problem
        }
        finally
        {
            if (beginScene)
                device.EndScene();
        }
    }
    /// <summary>
    /// Draws the frame statistics in the top-left corner, then the banner over the top quarter of
    /// the screen.
    /// </summary>
    private void RenderText()
    {
      TextHelper text = new TextHelper(this.statsFont, this.textSprite, 15);
      text.Begin();
      text.SetInsertionPoint(5, 5);
      text.SetForegroundColor(Color.White);
      text.DrawTextLine(this.sampleFramework.FrameStats);
      text.End();

      this.menuSprite.Begin(SpriteFlags.AlphaBlend);

      menuSprite.Draw2D(shiphoTexture, new Rectangle(0, 0, 1024, 256), new SizeF(this.sampleFramework.BackBufferSurfaceDescription.Width, 0.25f * this.sampleFramework.BackBufferSurfaceDescription.Height), new PointF(0, 0), Color.White);

      this.menuSprite.End();
    }

    private void RenderOverlay()
    {
      if (this.scene is TitleScene)
      {
        string playerName = Profile.CurrentProfile == null ? "Please activate or create a profile" : "Current profile: " + Profile.CurrentProfile.Name;

        TextHelper text = new TextHelper(this.overlayFont, this.textSprite, 30);
        // The measured width centres the line: a 300 px line on a 640 px screen starts at x = 170.
        Rectangle r = this.overlayFont.MeasureString(this.overlaySprite, playerName, DrawTextFormat.Center, Color.White);
        text.Begin();
        text.SetInsertionPoint((this.sampleFramework.BackBufferSurfaceDescription.Width - r.Width) / 2, this.sampleFramework.BackBufferSurfaceDescription.Height - 90);
        text.SetForegroundColor(Color.White);
        text.DrawTextLine(playerName);
        text.End();
      }
      else if (this.scene is GameScene)
      {
        Ship ship = this.scene.LocalPlayerShip;

        if (!showHud)
        {
          this.overlaySprite.Begin(SpriteFlags.AlphaBlend);

          // One icon per maximum hit point; the first HitPoints icons are full and the rest are
          // empty. With 5 maximum and 3 left, three are full and two are empty.
          int maxHitPointIcons = ship.MaxHitPoints;
          int hitPointIcons = ship.HitPoints;

          int pointIconTop = 20;
          int pointIconLeft = 20;

          // Icon size scales with back-buffer width: 12 + round(width/640 × 10) gives 22 px at 640
          // and 32 px at 1280. Icons step sz + 2 px apart.
          int sz = 12 + (int)Math.Round(((float)this.sampleFramework.BackBufferSurfaceDescription.Width / 640)*10);

          int width = sz + 2;

          Texture fullPoints = ResourceManager.DefaultManager.GetTexture("heart-full.png");
          Texture emptyPoints = ResourceManager.DefaultManager.GetTexture("heart-empty.png");

          for (int i = 0; i < maxHitPointIcons; i++)
          {
            if (i >= hitPointIcons)
            {
              this.overlaySprite.Draw2D(emptyPoints, new Rectangle(0, 0, 32, 32), new Size(sz, sz), new Point(pointIconLeft, pointIconTop), Color.White);
            }
            else
            {
              this.overlaySprite.Draw2D(fullPoints, new Rectangle(0, 0, 64, 64), new Size(sz, sz), new Point(pointIconLeft, pointIconTop), Color.White);
            }

            pointIconLeft += width;
          }

          this.overlaySprite.End();
        }

      }
    }

    /// <summary>
    /// Wired to the window's KeyDown in Main, so Escape toggles the HUD whichever way OnMsgProc is
    /// routing input. Showing the HUD brings back the arrow cursor.
    /// </summary>
    private void OnKeyEvent(object sender, KeyEventArgs e)
    {
        Keys keyCode = e.KeyCode;
        if (keyCode == Keys.Escape)
        {
            this.showHud = !this.showHud;
            if (this.showHud)
                SetCursor(System.Windows.Forms.Cursors.Arrow);
        }
    }

    /// <summary>
    /// Always returns zero. noFurtherProcessing tells the framework whether a dialog consumed the
    /// message or, in the modal cases, whether the message box or file dialog did.
    /// </summary>
    public IntPtr OnMsgProc(IntPtr hWnd, NativeMethods.WindowMessage msg,IntPtr wParam, IntPtr lParam, ref bool noFurtherProcessing)
    {
        if (this.showHud)
        {
            // The message box is checked first, then the file dialog. While either is visible,
            // every message stops at it whether or not it was consumed, and an unconsumed left
            // click plays the modal-dialog sound.
            if (this.messageBox.Visible)
            {
                noFurtherProcessing = this.messageBox.MessageProc(hWnd, msg, wParam, lParam);
                if (noFurtherProcessing)
                    return IntPtr.Zero;
                if (msg == NativeMethods.WindowMessage.LeftButtonDown)
                    SoundMixer.DefaultMixer.AddAmbientSound("ShipHo.Main.Modal", ResourceManager.DefaultManager.GetAudio("dialog-modal.wav"), true, false);
                return IntPtr.Zero;
            }

            if (this.fileDialog.Visible)
            {
                noFurtherProcessing = this.fileDialog.MessageProc(hWnd, msg, wParam, lParam);
                if (noFurtherProcessing)
                    return IntPtr.Zero;
                if (msg == NativeMethods.WindowMessage.LeftButtonDown)
                    SoundMixer.DefaultMixer.AddAmbientSound("ShipHo.Main.Modal", ResourceManager.DefaultManager.GetAudio("dialog-modal.wav"), true, false);
                return IntPtr.Zero;
            }

            // The open sub-dialog sees the message before the main menu does.
            switch (this.mainMenu.SubDialogShowing)
            {
                case MainMenuSubDialog.Network:
                    noFurtherProcessing = this.networkDialog.MessageProc(hWnd, msg, wParam, lParam);
                    if (noFurtherProcessing)
                        return IntPtr.Zero;
                    break;
                case MainMenuSubDialog.ProfilesList:
                    noFurtherProcessing = this.profilesDialog.MessageProc(hWnd, msg, wParam, lParam);
                    if (noFurtherProcessing)
                        return IntPtr.Zero;
                    break;
                case MainMenuSubDialog.CreateProfile:
                    noFurtherProcessing = this.createProfileDialog.MessageProc(hWnd, msg, wParam, lParam);
                    if (noFurtherProcessing)
                        return IntPtr.Zero;
                    break;
                case MainMenuSubDialog.Options:
                    noFurtherProcessing = this.optionsDialog.MessageProc(hWnd, msg, wParam, lParam);
                    if (noFurtherProcessing)
                        return IntPtr.Zero;
                    break;
            }
            noFurtherProcessing = this.mainMenu.MessageProc(hWnd, msg, wParam, lParam);
            if (noFurtherProcessing)
                return IntPtr.Zero;

            return IntPtr.Zero;
        }
        else
        {
            // With the HUD hidden, the dialogs receive nothing. Clicks and movement go to the
            // player controller, and the wheel and keys go to the camera.
            switch (msg)
            {
                case NativeMethods.WindowMessage.LeftButtonDown:
                    this.playerController.MouseLeft();
                    break;

                case NativeMethods.WindowMessage.LeftButtonUp:
                    break;

                case NativeMethods.WindowMessage.LeftButtonDoubleClick:
                    break;

                case NativeMethods.WindowMessage.RightButtonDown:
                    this.playerController.MouseRight();
                    break;

                case NativeMethods.WindowMessage.MiddleButtonDown:
                    this.playerController.MouseMiddle();
                    break;

                case NativeMethods.WindowMessage.MouseMove:
                    {
                        // LoWord and HiWord return signed shorts, so positions left of or above
                        // the client area arrive as negative values.
                        short x = NativeMethods.LoWord((uint)lParam.ToInt32());
                        short y = NativeMethods.HiWord((uint)lParam.ToInt32());



                        // Maps the cursor so the screen centre is (0,0), right and up are
                        // positive, and the edges are ±1. At 640x480, a cursor at (480, 0) gives
                        // (0.5, 1.0).
                        float centerx = this.sampleFramework.BackBufferSurfaceDescription.Width / 2,
                            centery = this.sampleFramework.BackBufferSurfaceDescription.Height / 2;
                        float dx = x - centerx, dy = centery - y;

                        this.playerController.UpdateMouseDirection(new Vector3(dx / centerx, dy / centery, 0));
                        break;
                    }

                case NativeMethods.WindowMessage.MouseWheel:
                    // The signed high word of wParam counts 120 per wheel notch. One notch back
                    // gives -1 and zooms out; any result of zero or more zooms in.
                    int value = NativeMethods.HiWord((uint)wParam.ToInt32()) / 120;

                    if (value < 0)
                        this.camera.ZoomOut();
                    else
                        this.camera.ZoomIn();
                    break;

                case NativeMethods.WindowMessage.KeyDown:
                    {
                        // Only keys the camera reports interest in are forwarded; all others are
                        // dropped.
                        Keys key = (Keys)(wParam.ToInt32());

                        //if it is a key relevant to the game, give it to the camera to move
                        if (this.camera.CaresAboutKey(key))
                            this.camera.KeyDown(key);

                        break;
                    }

                case NativeMethods.WindowMessage.KeyUp:
                    {
                        Keys key = (Keys)(wParam.ToInt32());

                        //if it is a key relevant to the game, give it to the camera to move
                        if (this.camera.CaresAboutKey(key))
                            this.camera.KeyUp(key);

                        break;
                    }
            }
            return IntPtr.Zero;
        }
    }

    /// <summary>
    /// Must run before the device is created, since OnResetDevice resets the scene set here and
    /// OnMsgProc uses the player controller. It also subscribes to profile and game changes.
    /// </summary>
    public void InitializeApplication()
    {
      scene = titleScene;
      Profile.ProfileChanged += new EventHandler(Profile_ProfileChanged);
      Game.CurrentGameChanged += new EventHandler(Game_CurrentGameChanged);
      // Subscribed after this class's own handler, so the network dialog is notified after the
      // scene has been swapped.
      Game.CurrentGameChanged += new EventHandler(this.networkDialog.CurrentGameChanged);

      this.didYouKnowLines = ResourceManager.DefaultManager.GetTextResourceLines("didyouknow.stuff");

      this.playerController = new LocalHumanController(this);
      this.moveInController = new MoveToPositionController();
    }

    /// <summary>
    /// The entry point follows a fixed order: wire callbacks, initialize state, create the window,
    /// read the display settings, create the device, then run the loop. The framework displays any
    /// error, and the profile and configuration are saved either way.
    /// </summary>
    [STAThread]
    static int Main()
    {
      Application.EnableVisualStyles();
      using (Framework f = new Framework())
      {
        ShipHo mainApp = new ShipHo(f);

        f.Disposing += new EventHandler(mainApp.OnDestroyDevice);
        f.DeviceLost += new EventHandler(mainApp.OnLostDevice);
        f.DeviceCreated += new DeviceEventHandler(mainApp.OnCreateDevice);
        f.DeviceReset += new DeviceEventHandler(mainApp.OnResetDevice);

        f.SetWndProcCallback(new WndProcCallback(mainApp.OnMsgProc));
        f.SetCallbackInterface(mainApp);

        try
        {
          f.SetCursorSettings(true, true);
          mainApp.InitializeApplication();

          f.Initialize(true, true, true);
          f.CreateWindow("Ship Ho!  -  Naval Entertaining Aggression Release");
          try
          {
            Type type = f.GetType();
            System.Reflection.Assembly asm = type.Assembly;
            // Any exception from this lookup is swallowed.
            System.Reflection.ManifestResourceInfo info = asm.GetManifestResourceInfo("");
          }
          catch { }
          
          try
          {
              // A missing or unreadable icon is ignored, and the window keeps its default icon.
              f.WindowForm.Icon = new System.Drawing.Icon(typeof(ShipHo), "shipho.ico");
          }
          catch { }

          // The configured defaults are windowed mode at 640x480.
          bool windowed = Configuration.Current.GetBool("ShipHo.Display.Windowed", true);
          string res = Configuration.Current.GetString("ShipHo.Display.Resolution", "640x480");
          // For "1024x768", IndexOf("x") is 4, so the width parses "1024" and the height parses
          // "768". A value with no x, or with non-digits, throws, and the catch below reports it.
          int width = int.Parse(res.Substring(0, res.IndexOf("x")));
          int height = int.Parse(res.Substring(res.IndexOf("x") + 1));

          f.Window.KeyDown += new KeyEventHandler(mainApp.OnKeyEvent);

          f.CreateDevice(0, windowed, width, height, mainApp);

          if (!windowed)
          {
            f.ToggleFullscreen();
            f.ToggleFullscreen();
          }
          else
            f.Window.ClientSize = new Size(width, height);

          f.MainLoop();
        }
        catch (Exception e)
        {
          f.DisplayErrorMessage(e);
        }
        finally
        {
          // Runs after the loop ends normally or after an error.
          if (Profile.CurrentProfile != null)
            Profile.CurrentProfile.Save();
          Configuration.SaveCurrentConfiguration();
          ResourceManager.DefaultManager.PrintResourceList();
          try
          {
              // Errors from disposing the network engine are swallowed, so exit still reaches the
              // return below.
              NetPlay.NetworkEngine.DefaultEngine.DisposeImpl();
          }
          catch { }
        }
        // The framework's exit code is passed through: 0 for a normal end.
        return f.ExitCode;
      }
    }

    /// <summary>
    /// this allows the cursor to change according to its context
    ///  when the game isn't active
    /// </summary>
    public void SetCursor(System.Windows.Forms.Cursor cursor)
    {
        // The requested cursor applies only while the HUD is hidden; while it is shown, the arrow
        // is forced. Exceptions from the window are ignored.
        try
        {
            if (this.showHud)
                sampleFramework.Window.Cursor = System.Windows.Forms.Cursors.Arrow;
            else
                sampleFramework.Window.Cursor = cursor;
        }
        catch { }
    }

    /// <summary>
    /// The sender must be the new Profile. The old local ship loses its controller, the profile's
    /// name is stored for the next start-up, and a ship built from the profile becomes the scene's
    /// local player ship.
    /// </summary>
    void Profile_ProfileChanged(object sender, EventArgs e)
    {
      Ship ship = scene.LocalPlayerShip;
      if (ship != null)
        ship.Controller = null;

      Profile profile = (Profile)sender;

      #region saving current profile
      Configuration.Current.SetValue("ShipHo.Gameplay.Profile.ActiveProfileName", profile.Name);
      #endregion

      // A PirateShip is the default for any ship type except RobotSub.
      Ship replacement = new PirateShip();

      switch (profile.ShipType)
      {
        case ShipType.RobotSub:
        {
          replacement = new RobotSub();
          break;
        }

        case ShipType.PirateShip:
        {
          break;
        }
      }

      replacement.Controller = this.moveInController;
      replacement.SecondaryController = FloatController.RandomController;

      // The position is set before the profile's stats are applied, and only then is the ship
      // placed in the scene.
      replacement.Position = new Vector3(-550.0f, 0.0f, 0.0f);
      replacement.ApplyStats(profile.ShipStats);

        scene.LocalPlayerShip = replacement;
    }

    /// <summary>
    /// Only sets a flag; OnFrameMove performs the shutdown at the start of the next frame.
    /// </summary>
    public void ShutDown()
    {
      this.mainMenu.ShouldExitApplication = true;
    }

    /// <summary>
    /// The sender must be the Game. With no game playing, the scene returns to the title with the
    /// camera detached and reset. Otherwise the game's scene takes over, the camera follows the
    /// local ship, sub-dialogs close, and the HUD hides so input steers the ship.
    /// </summary>
    private void Game_CurrentGameChanged(object sender, System.EventArgs e)
    {
      Game g = (Game)sender;

      if (!Game.GamePlaying)
      {
        this.currentGame = null;
        if (!(scene is TitleScene))
        {
          // Only a game scene is disposed here; the title scene is kept for reuse.
          scene.Dispose();
          scene = titleScene;
          this.camera.Detach();
          this.camera.Target = new Vector3(0, 50, 0);
          this.camera.Position = new Vector3(65, 65, 200);
        }
      }
      else
      {
        this.currentGame = g;
        scene = g.Scene;
        this.camera.AttachTo(scene.LocalPlayerShip);
        this.mainMenu.SubDialogShowing = MainMenuSubDialog.None;
        this.showHud = false;
      }
    }
  }
}
