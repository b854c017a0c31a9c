/*
 * Runs one crystal-grid round at a time. InitGame builds a 9 by 14 grid of Crystal models with one
 * empty cell, scatters bonuses, spawns a sprite for each crystal and fades the camera in. Update
 * then drives a step machine: it waits for a crystal flagged IsToHandle, resolves every discovered
 * crystal of that type plus chained bonus hits, brightens and dims sprites, animates bloom and
 * explosions, and plays bonus waves one at a time with a delay. After each pass it destroys the
 * resolved crystals and recomputes discovery. Each resolution costs one move; when moves run out
 * or every crystal is gone, Restarting either advances the level or spends a life from
 * GlobalGameManager, then calls InitGame again. The post-processing settings, audio sources and UI
 * texts are shared by all steps and coroutines.
 */
using UnityEngine;
using UnityEngine.SceneManagement;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.PostProcessing;
using UnityEngine.UI;

/// <summary>
/// Most of the public scene references below are used without null checks, so they must be assigned
/// in the scene.
/// </summary>
public class GridManager : MonoBehaviour
{
    /// <summary>
    /// Seconds waited between successive bonus waves: Destroying sets the timer to this value and
    /// BonusAnimating counts it down to zero before it shows the next wave.
    /// </summary>
    private const float BonusDelay = 0.5f;
    /// <summary>
    /// The grid is indexed _grid[x, y] with x below RowCount and y below ColCount, so these names
    /// count the ranges of x and y: 9 x values and 14 y values, 126 cells in all.
    /// </summary>
    private const int ColCount = 14;
    private const int RowCount = 9;

    private System.Random _random;
    /// <summary>
    /// Cell lookup by [x, y]. An entry becomes null when its crystal is destroyed, and cell (4, 7)
    /// is never filled.
    /// </summary>
    private Crystal[,] _grid;
    /// <summary>
    /// Starts at 1 and rises by one for each won round. From level 10 on, bonus draws after the
    /// first no longer produce the value 1.
    /// </summary>
    private int _level;

    /// <summary>
    /// Points of the latest resolution before the multiplier is applied; the Validating step
    /// displays it.
    /// </summary>
    public int LastCombo { get; private set; }
    public int ComboMultiplier { get; private set; }

    /// <summary>
    /// Live crystals of the current round. DestroyCrystal removes entries, so the list shrinks
    /// during a round, and InitGame rebuilds it.
    /// </summary>
    public List<Crystal> Crystals { get; private set; }
    /// <summary>
    /// Running count of crystals resolved this round. 80 is both the target shown in the UI and the
    /// win threshold; reaching 125 ends the round because the grid holds only 125 crystals.
    /// </summary>
    public int ResolvedCrystals { get; set; }
    /// <summary>
    /// Number of crystal types drawn by InitGame (types 1 to Difficulty), capped at 7 there, and
    /// the base of the combo formula; it rises by one after each won round.
    /// </summary>
    public int Difficulty = 3;

    public int Score { get; private set; }
    /// <summary>
    /// Moves left this round: InitGame sets it to RowCount - 1 = 8, each resolution subtracts one
    /// and each ExtraLife bonus adds one. Lives across rounds are kept in
    /// GlobalGameManager.GlobalLife.
    /// </summary>
    public int Life { get; private set; }

    public bool IsGameOver { get; private set; }
    public bool IsLevelSucceded { get; private set; }

    /// <summary>
    /// Set when a Radar bonus fires. It stops UpdateDiscovery from spreading discovery to the
    /// neighbours of bright crystals, and only InitGame clears it.
    /// </summary>
    public bool IsRadarActive { get; private set; }

    /// <summary>
    /// Current state of the Update step machine. Several steps advance with += 1 or go back with -=
    /// 1, so the UpdateStep values must be declared in the same order as the cases in Update.
    /// </summary>
    private UpdateStep _currentStep;
    /// <summary>
    /// Result of the latest resolution, read by every later step until the next crystal is handled.
    /// </summary>
    private ResolveConfiguration _resolveConf;

    public GameObject CrystalDesign;

    public Text ScoreComponent;
    public Text ComboComponent;
    public Text LevelComponent;
    public Text CrystalLeftComponent;
    public Text LifeLeftComponent;

    public PostProcessingProfile PostProcessStack;
    public ParticleSystem Explosion;

    public GameObject BonusExplosion;

    public GameObject TopLightning;
    public GameObject BottomLightning;
    public GameObject RightLightning;
    public GameObject LeftLightning;
    public GameObject RevealLightning;
    public GameObject LifeLighting;

    public GameObject ExplosionHub;

    public GameObject ExtraLifeTag;
    public GameObject HLightningTag;
    public GameObject CrossLightningTag;
    public GameObject ReavealAllTag;
    public GameObject VLightningTag;
    public GameObject BombTag;

    public RawImage FailedFader;

    public UnityEngine.Audio.AudioMixerGroup MixerGroup;

    /// <summary>
    /// Working copies of the profile's bloom and color grading settings. Every change to them is
    /// followed by assigning them back to PostProcessStack.
    /// </summary>
    private BloomModel.Settings _bloomEffect;
    private ColorGradingModel.Settings _colorGrading;

    /// <summary>
    /// Seconds left before the next bonus wave may play; zero means it plays now.
    /// </summary>
    private float _bonusDelayTimer;

    /// <summary>
    /// Queue of pending bonus waves, one ResolveConfiguration per wave, consumed from the front by
    /// BonusAnimating and Destroying.
    /// </summary>
    private List<ResolveConfiguration> _bonusConfigurations;

    /// <summary>
    /// True while FadeIn or FadeOut is running; Restarting and the menu exit both wait for it to
    /// turn false.
    /// </summary>
    private bool _isFading;
    private bool _isLeaveRequested;

    /// <summary>
    /// Three glass-break sources played in turn; the index wraps back to 0 after the last one.
    /// </summary>
    private List<AudioSource> _breakinGlassSounds;
    private int _breakinGlassSoundIndex;

    private AudioSource _crystalExplosionSound;
    private AudioSource _loadingLightSound;
    private AudioSource _boomSound;
    private AudioSource _lifeSound;
    private AudioSource _radarSound;

    /// <summary>
    /// Kept so the fade-in can be stopped when Escape starts a fade-out, and so a running combo
    /// fade can be stopped before a new one starts; otherwise two coroutines would write the same
    /// value.
    /// </summary>
    private IEnumerator _moduleFadeIn;
    private IEnumerator _comboFadeOut;

    void Start()
    {
        // A fresh scene starts a new game with a global score of 0 and three lives, which matches
        // the three hearts AnimateFailedFader can show.
        GlobalGameManager.GlobalScore = 0;
        GlobalGameManager.GlobalLife = 3;

        _level = 1;

        _bloomEffect = PostProcessStack.bloom.settings;
        _colorGrading = PostProcessStack.colorGrading.settings;

        // Audio sources are created only when sound effects are on. These fields stay null
        // otherwise, which is why every later Play call checks IsSfxOn again.
        if (GlobalGameManager.IsSfxOn)
        {
            _breakinGlassSounds = new List<AudioSource>();

            var first = gameObject.AddComponent<AudioSource>();
            first.clip = Resources.Load("glassBreak1") as AudioClip;
            first.volume = 0.35f;
            _breakinGlassSounds.Add(first);

            var second = gameObject.AddComponent<AudioSource>();
            second.clip = Resources.Load("glassBreak2") as AudioClip;
            second.volume = 0.35f;
            _breakinGlassSounds.Add(second);

            var third = gameObject.AddComponent<AudioSource>();
            third.clip = Resources.Load("glassBreak3") as AudioClip;
            third.volume = 0.35f;

            _breakinGlassSounds.Add(third);

            _boomSound = gameObject.AddComponent<AudioSource>();
            _boomSound.volume = 0.35f;
            _boomSound.clip = Resources.Load("bombEplosion") as AudioClip;

            _crystalExplosionSound = gameObject.AddComponent<AudioSource>();
            _crystalExplosionSound.clip = Resources.Load("explosion1") as AudioClip;
            _loadingLightSound = gameObject.AddComponent<AudioSource>();
            _loadingLightSound.clip = Resources.Load("bass") as AudioClip;

            _lifeSound = gameObject.AddComponent<AudioSource>();
            _lifeSound.clip = Resources.Load("lifeUp") as AudioClip;
            _radarSound = gameObject.AddComponent<AudioSource>();
            _radarSound.clip = Resources.Load("lightUp") as AudioClip;

            // Every source except _loadingLightSound is routed to MixerGroup.
            first.outputAudioMixerGroup = second.outputAudioMixerGroup = third.outputAudioMixerGroup = _boomSound.outputAudioMixerGroup = _lifeSound.outputAudioMixerGroup = _radarSound.outputAudioMixerGroup = _crystalExplosionSound.outputAudioMixerGroup = MixerGroup;
        }

        InitGame();
    }

    /// <summary>
    /// Fades the scene in by raising color grading exposure from -10 toward 0. Dividing by 1 + 5·dt
    /// each frame shrinks the exposure geometrically: at 60 fps the divisor is about 1.083, so
    /// getting from -10 to above -0.15 takes about 53 frames, close to 0.9 s. Color grading is
    /// disabled once the fade completes.
    /// </summary>
    private IEnumerator FadeIn()
    {
        _colorGrading.basic.postExposure = -10;
        PostProcessStack.colorGrading.enabled = true;
        _isFading = true;

        while (_colorGrading.basic.postExposure < -0.15f)
        {
            _colorGrading.basic.postExposure /= 1 + 1 * Time.deltaTime * 5f;
            PostProcessStack.colorGrading.settings = _colorGrading;

            yield return null;
        }

        PostProcessStack.colorGrading.enabled = false;
        _isFading = false;
    }

    /// <summary>
    /// Darkens from the current exposure toward -10. The update is an exponential ease whose fixed
    /// point is -10: solving e = (e - 30·dt)/(1 + 3·dt) gives e = -10, so the ease alone never
    /// reaches it. The loop therefore stops once exposure drops below -9 and then snaps to exactly
    /// -10. Color grading stays enabled, so the screen stays dark until the next FadeIn.
    /// </summary>
    private IEnumerator FadeOut()
    {
        _isFading = true;
        PostProcessStack.colorGrading.enabled = true;

        while (_colorGrading.basic.postExposure > -9)
        {
            _colorGrading.basic.postExposure = (_colorGrading.basic.postExposure - 10f * Time.deltaTime * 3f) / (1 + Time.deltaTime * 3f);
            PostProcessStack.colorGrading.settings = _colorGrading;

            yield return null;
        }

        _colorGrading.basic.postExposure = -10;
        PostProcessStack.colorGrading.settings = _colorGrading;
        _isFading = false;
    }

    /// <summary>
    /// Lowers the text's alpha linearly by speed per second, after an optional delay, until it
    /// reaches opacity; it never raises alpha. For example, speed 2 takes half a second to go from
    /// alpha 1 to 0.
    /// </summary>
    private IEnumerator FadeTextOut(Text text, float opacity, float speed, float delay = 0)
    {
        if (delay > 0)
            yield return new WaitForSeconds(delay);

        Color destColor = text.color;

        while (destColor.a > opacity)
        {
            destColor.a -= speed * Time.deltaTime;
            if (destColor.a < opacity)
                destColor.a = opacity;

            text.color = destColor;
            yield return null;
        }

        text.color = destColor;
    }

    /// <summary>
    /// Mirror of FadeTextOut: raises alpha by speed per second, clamped at opacity. At speed 0.5,
    /// as used for the level label, going from 0 to 1 takes two seconds.
    /// </summary>
    private IEnumerator FadeTextIn(Text text, float opacity, float speed)
    {
        Color destColor = text.color;

        while (destColor.a < opacity)
        {
            destColor.a += speed * Time.deltaTime;
            if (destColor.a > opacity)
                destColor.a = opacity;

            text.color = destColor;
            yield return null;
        }

        text.color = destColor;
    }

    /// <summary>
    /// Plays the lost-life overlay. The backdrop fades to 0.75 alpha while its text fades in,
    /// hearts 1 to hearthKept appear one after another, the heart numbered hearthKept fades and
    /// shrinks away, and then everything fades out together before the overlay is disabled. The
    /// caller passes the life count before decrementing it, so the heart that disappears is the one
    /// being lost. hearthKept must be 1 to 3, because the shrinking step reads that heart without a
    /// null check.
    /// </summary>
    private IEnumerator AnimateFailedFader(int hearthKept = 3)
    {
        FailedFader.enabled = true;

        var failedText = FailedFader.GetComponentInChildren<Text>();
        // Hearts are found by child object name, so the overlay must contain images named Hearth_1
        // to Hearth_3.
        var hearth1 = FailedFader.GetComponentsInChildren<UnityEngine.UI.Image>().FirstOrDefault(c => c.name == "Hearth_1");
        var hearth2 = FailedFader.GetComponentsInChildren<UnityEngine.UI.Image>().FirstOrDefault(c => c.name == "Hearth_2");
        var hearth3 = FailedFader.GetComponentsInChildren<UnityEngine.UI.Image>().FirstOrDefault(c => c.name == "Hearth_3");

        var faderColor = FailedFader.color;
        var textColor = failedText.color;
        var h1Color = hearth1.color;
        var h2Color = hearth2.color;
        var h3Color = hearth3.color;

        // The text rises twice as fast as the backdrop. Starting from a clear backdrop, this loop
        // takes 0.25 s, during which the text could gain 1.5, so it is clamped at full opacity.
        while (faderColor.a < 0.75f)
        {
            faderColor.a += 3 * Time.deltaTime;
            textColor.a += 6 * Time.deltaTime;

            if (faderColor.a > 0.75f)
                faderColor.a = 0.75f;

            if (textColor.a > 1)
                textColor.a = 1;

            FailedFader.color = faderColor;
            failedText.color = textColor;

            yield return new WaitForFixedUpdate();
        }

        for (var i = 1; i <= hearthKept; i++)
        {
            Image hearth = null;

            if (i == 1)
                hearth = hearth1;
            else if (i == 2)
                hearth = hearth2;
            else if (i == 3)
                hearth = hearth3;

            var hearthColor = hearth.color;

            while (hearthColor.a < 1)
            {
                hearthColor.a += 6 * Time.deltaTime;

                if (hearthColor.a > 1)
                    hearthColor.a = 1;
                hearth.color = hearthColor;

                yield return new WaitForFixedUpdate();
            }
        }

        yield return new WaitForSeconds(0.25f);

        Image leavingHearth = null;

        if (hearthKept == 1)
            leavingHearth = hearth1;
        if (hearthKept == 2)
            leavingHearth = hearth2;
        if (hearthKept == 3)
            leavingHearth = hearth3;

        var leavingHearthColor = leavingHearth.color;
        float leavingHearthSize = leavingHearth.rectTransform.localScale.x;

        while (leavingHearthColor.a > 0)
        {
            leavingHearthColor.a -= Time.deltaTime * 4;
            leavingHearthSize -= Time.deltaTime * 2;

            if (leavingHearthColor.a < 0)
                leavingHearthColor.a = 0;

            if (leavingHearthSize < 0)
                leavingHearthSize = 0;

            leavingHearth.color = leavingHearthColor;
            leavingHearth.rectTransform.localScale = new Vector3(leavingHearthSize, leavingHearthSize, 1);

            yield return new WaitForFixedUpdate();
        }

        yield return new WaitForSeconds(0.25f);

        while (faderColor.a > 0)
        {
            faderColor.a -= 3 * Time.deltaTime;

            if (faderColor.a < 0)
                faderColor.a = 0;

            // The final fade ties the text and all three hearts to the backdrop's alpha so they
            // vanish together; the heart colours captured at the start supply only their RGB.
            textColor.a = h1Color.a = h2Color.a = h3Color.a = faderColor.a;

            FailedFader.color = faderColor;
            failedText.color = textColor;
            hearth1.color = h1Color;
            hearth2.color = h2Color;
            hearth3.color = h3Color;

            yield return new WaitForFixedUpdate();
        }

        FailedFader.enabled = false;
    }

    /// <summary>
    /// Builds a new round. Old sprite children are destroyed first. The model grid, bonus
    /// placement, neighbour links, discovery state and sprites are then built in that order, so the
    /// sprites are drawn from the state UpdateDiscovery leaves.
    /// </summary>
    private void InitGame()
    {
        foreach (Transform child in transform)
        {
            Destroy(child.gameObject);
        }

        _random = new System.Random();
        _grid = new Crystal[RowCount, ColCount];
        Crystals = new List<Crystal>(RowCount * ColCount);

        ResolvedCrystals = 0;
        Score = 0;
        // Eight moves per round.
        Life = RowCount - 1;
        IsGameOver = false;
        IsLevelSucceded = false;
        IsRadarActive = false;

        // Crystal types are drawn from 1 to Difficulty, so this caps the number of types at 7.
        if (Difficulty > 7)
            Difficulty = 7;

        // Nine draws of a random cell and bonus value. The first draw is always value 1; later
        // draws use 1 to 6 below level 10 and 2 to 6 from then on. Value 1 may appear many times,
        // but every other value at most once, so a repeated value is dropped. Draws can collide or
        // land on the empty cell (4, 7); the grid loop takes the first bonus listed for a cell, so
        // a later bonus on the same cell is not placed.
        var bonusList = new List<BonusConfiguration>();
        var grpCounter = 1;

        for (var i = 0; i < RowCount; i++)
        {
            var currentX = _random.Next(0, RowCount);
            var currentY = _random.Next(0, ColCount);
            var bonusType = i == 0 ? 1 : _random.Next(_level < 10 ? 1 : 2, 7);

            if (bonusType == 1 || !bonusList.Any(eb => (int)eb.Bonus == bonusType))
            {
                bonusList.Add(new BonusConfiguration(currentX, currentY, (Bonus)bonusType));
            }
        }

        for (var x = 0; x < RowCount; x++)
        {
            for (var y = 0; y < ColCount; y++)
            {
                // Cell (4, 7) is left empty, so a round has 9 × 14 - 1 = 125 crystals, and the
                // cells on opposite sides of it are not linked to each other.
                if (x == 4 && y == 7)
                    continue;

                var bonus = bonusList.FirstOrDefault(b => b.X == x && b.Y == y);

                var bonusType = Bonus.None;

                if (bonus != null)
                    bonusType = bonus.Bonus;

                // Type ranges from 1 to Difficulty inclusive because Random.Next excludes its
                // upper bound. grpCounter cycles from 1 to 12 across consecutive cells and is
                // passed as the last argument.
                var currentCrystal = new Crystal(_random.Next(1, Difficulty + 1), x, y, bonusType, grpCounter);
                Crystals.Add(currentCrystal);

                // Each cell links to the cells already built at y - 1 and x - 1. Because the loops
                // run x and then y in ascending order, both exist unless they are out of range or
                // the empty cell, and together these two links connect every adjacent pair once.
                if (y - 1 > -1 && _grid[x, y - 1] != null)
                {
                    _grid[x, y - 1].BottomNeighbour = currentCrystal;
                    currentCrystal.UpNeighbour = _grid[x, y - 1];
                }

                if (x - 1 > -1 && _grid[x - 1, y] != null)
                {
                    _grid[x - 1, y].RightNeighbour = currentCrystal;
                    currentCrystal.LeftNeighbour = _grid[x - 1, y];
                }

                _grid[x, y] = currentCrystal;

                grpCounter++;
                if (grpCounter > 12)
                    grpCounter = 1;
            }
        }

        UpdateDiscovery();
        InjectSprites();

        // Shows the accumulated score; after a won round, GlobalScore already includes that round
        // and Score is back to 0.
        StartCoroutine(UpdateIntValueText(ScoreComponent, GlobalGameManager.GlobalScore + Score));

        LevelComponent.text = "Level " + _level;
        // The 80 shown here is the level target, the same constant used by Validating and
        // ResolveCrystalType.
        CrystalLeftComponent.text = "80";
        LifeLeftComponent.text = Life.ToString();

        // Begin waiting for the player's selection.
        _currentStep = UpdateStep.Resolving;
        _moduleFadeIn = FadeIn();
        StartCoroutine(_moduleFadeIn);

        StartCoroutine(FadeTextIn(LevelComponent, 1f, 0.5f));
    }

    /// <summary>
    /// Creates one CrystalDesign object per crystal as a child of this object, spaced half a unit
    /// apart: x from 0 to 8 maps to -2 to 2, and y from 0 to 13 maps to -2.5 to 4. A bonus crystal
    /// gets its tag prefab as a child at the same spot, so the tag is destroyed along with the
    /// crystal's object. The model is assigned before UpdateDesign runs, because UpdateDesign reads
    /// it.
    /// </summary>
    private void InjectSprites()
    {
        foreach (var crystal in Crystals)
        {
            var design = Instantiate(CrystalDesign, new Vector3(-2f + crystal.X / 2f, -2.5f + crystal.Y / 2f), Quaternion.identity, transform);

            if (crystal.Bonus == Bonus.ExtraLife)
            {
                Instantiate(ExtraLifeTag, new Vector3(-2f + crystal.X / 2f, -2.5f + crystal.Y / 2f), Quaternion.identity, design.transform);
            }
            else if (crystal.Bonus == Bonus.Bomb)
            {
                Instantiate(BombTag, new Vector3(-2f + crystal.X / 2f, -2.5f + crystal.Y / 2f), Quaternion.identity, design.transform);
            }
            else if (crystal.Bonus == Bonus.Cross)
            {
                Instantiate(CrossLightningTag, new Vector3(-2f + crystal.X / 2f, -2.5f + crystal.Y / 2f), Quaternion.identity, design.transform);
            }
            else if (crystal.Bonus == Bonus.Horizontal)
            {
                Instantiate(HLightningTag, new Vector3(-2f + crystal.X / 2f, -2.5f + crystal.Y / 2f), Quaternion.identity, design.transform);
            }
            else if (crystal.Bonus == Bonus.Vertical)
            {
                Instantiate(VLightningTag, new Vector3(-2f + crystal.X / 2f, -2.5f + crystal.Y / 2f), Quaternion.identity, design.transform);
            }
            else if (crystal.Bonus == Bonus.Radar)
            {
                Instantiate(ReavealAllTag, new Vector3(-2f + crystal.X / 2f, -2.5f + crystal.Y / 2f), Quaternion.identity, design.transform);
            }

            design.GetComponent<CrystalBehaviour>().Model = crystal;
            UpdateDesign(design);
        }
    }

    /// <summary>
    /// Picks the sprite for the crystal's type, shine level and design index. A null sprite hides
    /// the object by setting its alpha to 0. Alpha is never raised here when a sprite exists, which
    /// is why callers fade visible objects in afterwards.
    /// </summary>
    private void UpdateDesign(GameObject design)
    {
        var behaviour = design.GetComponent<CrystalBehaviour>();
        var crystal = behaviour.Model;

        var sprite = design.GetComponent<SpriteRenderer>();

        sprite.sprite = SpriteRepository.RetrieveDesign(crystal.Type, crystal.ShineLevel, crystal.DesignIndex);

        if (sprite.sprite == null)
        {
            var destColor = sprite.color;
            destColor.a = 0;
            sprite.color = destColor;
        }
    }

    /// <summary>
    /// Runs one step of the resolution cycle per frame, then eases bloom back down and checks for
    /// Escape. The normal order is Resolving, DesignUpdating, ResolvedAnimating, BonusAnimating and
    /// Destroying, looping back to BonusAnimating for each further bonus wave. Validating then
    /// returns to Resolving, or moves to Restarting when the round is over.
    /// </summary>
    private void Update()
    {
        switch (_currentStep)
        {
            case UpdateStep.Resolving:
                // A crystal flagged IsToHandle marks the player's choice, and this step does
                // nothing until one exists. Its type, not the crystal itself, decides what
                // resolves.
                var currentResolvedCrystal = Crystals.FirstOrDefault(c => c.IsToHandle == true);

                if (currentResolvedCrystal != null)
                {
                    _resolveConf = ResolveCrystalType(currentResolvedCrystal.Type);
                    if (GlobalGameManager.IsSfxOn)
                        _loadingLightSound.Play();
                    _currentStep += 1;
                }

                break;

            case UpdateStep.DesignUpdating:
                // Resolved crystals are forced to bright shine and faded to full opacity; dark
                // ones are left as they are.
                foreach (var crystal in _resolveConf.ResolvedCrystals)
                {
                    if (crystal.ShineLevel == ShineLevel.Dark)
                        continue;

                    crystal.ForceShine(ShineLevel.Bright);

                    foreach (Transform child in transform)
                    {
                        var behaviour = child.GetComponent<CrystalBehaviour>();
                        if (behaviour.Model == crystal)
                        {
                            UpdateDesign(child.gameObject);
                            behaviour.FadeIn(1, 2);
                            break;
                        }
                    }
                }

                // Every crystal outside the resolved set is faded out toward 0.15.
                foreach (var crystal in Crystals.Where(c => !_resolveConf.ResolvedCrystals.Contains(c)))
                {
                    foreach (Transform child in transform)
                    {
                        var behaviour = child.GetComponent<CrystalBehaviour>();

                        if (behaviour.Model == crystal)
                        {
                            UpdateDesign(child.gameObject);
                            behaviour.FadeOut(0.15f, 20);
                            break;
                        }
                    }
                }

                _currentStep += 1;

                // The move count and score shown here already include the resolution computed in
                // the Resolving step.
                LifeLeftComponent.text = Life.ToString();
                StartCoroutine(UpdateIntValueText(ScoreComponent, GlobalGameManager.GlobalScore + Score));

                StartCoroutine(FadeTextOut(LevelComponent, 0, 2));
                break;

            case UpdateStep.ResolvedAnimating:
                // Eases bloom toward 11 at a rate of 6 per second. The target lies beyond the
                // threshold of 10, so the check below is reached in finite time. At 60 fps each
                // frame shrinks the gap to 11 by a factor of about 1.1, so starting from 0.15 it
                // takes roughly 25 frames.
                _bloomEffect.bloom.intensity = (_bloomEffect.bloom.intensity + 11f * (6f * Time.deltaTime)) / (1f + 6f * Time.deltaTime);
                PostProcessStack.bloom.settings = _bloomEffect;

                if (_bloomEffect.bloom.intensity >= 10)
                {
                    // Bloom drops back to its resting value of 0.15 at the moment the explosions
                    // appear.
                    _bloomEffect.bloom.intensity = 0.15f;
                    PostProcessStack.bloom.settings = _bloomEffect;

                    foreach (var crystal in _resolveConf.ResolvedCrystals)
                    {
                        var explosion = Instantiate(Explosion, new Vector3(-2f + crystal.X / 2f, -2.5f + crystal.Y / 2f), Quaternion.identity, transform);
                        // SetParent with false keeps the local position, so the explosion sits
                        // under ExplosionHub at the same offset it had under this object.
                        // Validating waits for the hub to empty.
                        explosion.transform.SetParent(ExplosionHub.transform, false);
                    }

                    _bonusConfigurations = new List<ResolveConfiguration>();
                    // Copies the bonus waves into the queue that BonusAnimating and Destroying
                    // consume.
                    _bonusConfigurations.AddRange(_resolveConf.ResolvedByBonus);

                    if (GlobalGameManager.IsSfxOn)
                    {
                        _breakinGlassSounds[_breakinGlassSoundIndex].Play();
                        _crystalExplosionSound.Play();
                        _breakinGlassSoundIndex += 1;

                        if (_breakinGlassSoundIndex > _breakinGlassSounds.Count - 1)
                            _breakinGlassSoundIndex = 0;
                    }

                    _currentStep += 1;
                }

                break;

            case UpdateStep.BonusAnimating:
                // Shows the front bonus wave's effects once the delay timer is zero; while the
                // timer is running, this step only counts down. An empty queue skips straight to
                // Destroying.
                var currentConf = _bonusConfigurations.FirstOrDefault();
                if (currentConf != null && currentConf.ResolvedBonus != null)
                {
                    if (_bonusDelayTimer == 0)
                    {
                        foreach (var bonusCrystal in currentConf.ResolvedBonus)
                        {
                            if (bonusCrystal.Bonus == Bonus.Bomb)
                            {
                                var explosion = Instantiate(BonusExplosion, new Vector3(-2f + bonusCrystal.X / 2f, -2.5f + bonusCrystal.Y / 2f), Quaternion.identity, ExplosionHub.transform);

                                // Each bonus raises bloom to at least 3; the decay after the
                                // switch brings it back down.
                                if (_bloomEffect.bloom.intensity < 3)
                                    _bloomEffect.bloom.intensity = 3;

                                PostProcessStack.bloom.settings = _bloomEffect;

                                if (GlobalGameManager.IsSfxOn)
                                    _boomSound.Play();
                            }
                            else if (bonusCrystal.Bonus == Bonus.Vertical)
                            {
                                // The vertical effects start half a unit, one cell, below and
                                // above the bonus cell.
                                Instantiate(TopLightning, new Vector3(-2f + bonusCrystal.X / 2f, -3f + bonusCrystal.Y / 2f), TopLightning.transform.rotation, ExplosionHub.transform);
                                Instantiate(BottomLightning, new Vector3(-2f + bonusCrystal.X / 2f, -2f + bonusCrystal.Y / 2f), BottomLightning.transform.rotation, ExplosionHub.transform);

                                if (_bloomEffect.bloom.intensity < 3)
                                    _bloomEffect.bloom.intensity = 3;

                                PostProcessStack.bloom.settings = _bloomEffect;

                                if (GlobalGameManager.IsSfxOn)
                                    _boomSound.Play();
                            }
                            else if (bonusCrystal.Bonus == Bonus.Horizontal)
                            {
                                // The horizontal effects are placed half a unit, one cell, to
                                // either side of the bonus cell.
                                Instantiate(LeftLightning, new Vector3(-1.5f + bonusCrystal.X / 2f, -2.5f + bonusCrystal.Y / 2f), LeftLightning.transform.rotation, ExplosionHub.transform);
                                Instantiate(RightLightning, new Vector3(-2.5f + bonusCrystal.X / 2f, -2.5f + bonusCrystal.Y / 2f), RightLightning.transform.rotation, ExplosionHub.transform);

                                if (_bloomEffect.bloom.intensity < 3)
                                    _bloomEffect.bloom.intensity = 3;

                                PostProcessStack.bloom.settings = _bloomEffect;

                                if (GlobalGameManager.IsSfxOn)
                                    _boomSound.Play();
                            }
                            else if (bonusCrystal.Bonus == Bonus.Cross)
                            {
                                Instantiate(TopLightning, new Vector3(-2f + bonusCrystal.X / 2f, -3f + bonusCrystal.Y / 2f), TopLightning.transform.rotation, ExplosionHub.transform);
                                Instantiate(BottomLightning, new Vector3(-2f + bonusCrystal.X / 2f, -2f + bonusCrystal.Y / 2f), BottomLightning.transform.rotation, ExplosionHub.transform);
                                Instantiate(LeftLightning, new Vector3(-1.5f + bonusCrystal.X / 2f, -2.5f + bonusCrystal.Y / 2f), LeftLightning.transform.rotation, ExplosionHub.transform);
                                Instantiate(RightLightning, new Vector3(-2.5f + bonusCrystal.X / 2f, -2.5f + bonusCrystal.Y / 2f), RightLightning.transform.rotation, ExplosionHub.transform);

                                if (_bloomEffect.bloom.intensity < 3)
                                    _bloomEffect.bloom.intensity = 3;

                                PostProcessStack.bloom.settings = _bloomEffect;

                                if (GlobalGameManager.IsSfxOn)
                                    _boomSound.Play();
                            }
                            else if (bonusCrystal.Bonus == Bonus.Radar)
                            {
                                Instantiate(RevealLightning, new Vector3(-2f + bonusCrystal.X / 2f, -2.5f + bonusCrystal.Y / 2f), RevealLightning.transform.rotation, ExplosionHub.transform);

                                if (_bloomEffect.bloom.intensity < 3)
                                    _bloomEffect.bloom.intensity = 3;

                                PostProcessStack.bloom.settings = _bloomEffect;

                                if (GlobalGameManager.IsSfxOn)
                                    _radarSound.Play();
                            }
                            else if (bonusCrystal.Bonus == Bonus.ExtraLife)
                            {
                                Instantiate(LifeLighting, new Vector3(-2f + bonusCrystal.X / 2f, -2.5f + bonusCrystal.Y / 2f), LifeLighting.transform.rotation, ExplosionHub.transform);

                                if (_bloomEffect.bloom.intensity < 3)
                                    _bloomEffect.bloom.intensity = 3;

                                PostProcessStack.bloom.settings = _bloomEffect;

                                if (GlobalGameManager.IsSfxOn)
                                    _lifeSound.Play();
                            }
                        }

                        // This wave's effects are now started, so Destroying removes the wave's
                        // crystals next.
                        _currentStep += 1;
                    }
                    else
                    {
                        _bonusDelayTimer -= Time.deltaTime;
                        if (_bonusDelayTimer < 0)
                            _bonusDelayTimer = 0;
                    }
                }
                else
                {
                    _currentStep += 1;
                }

                break;

            case UpdateStep.Destroying:
                if (_resolveConf != null)
                {
                    // The main resolved crystals are destroyed and the list is cleared, so later
                    // passes through this step only destroy bonus waves.
                    foreach (var crystal in _resolveConf.ResolvedCrystals)
                        DestroyCrystal(crystal.X, crystal.Y);

                    _resolveConf.ResolvedCrystals.Clear();

                    var bonusConf = _bonusConfigurations.FirstOrDefault();

                    // Removes the front wave's crystals and drops that wave from the queue.
                    // DestroyCrystal returns early on cells already emptied, so a crystal listed
                    // twice is destroyed only once.
                    if (bonusConf != null && bonusConf.ResolvedBonus != null)
                    {
                        foreach (var crystal in bonusConf.ResolvedCrystals)
                            DestroyCrystal(crystal.X, crystal.Y);

                        _bonusConfigurations.Remove(bonusConf);
                    }

                    // Discovery is recomputed after the removals; then every sprite is redrawn and
                    // the visible ones are faded back in.
                    UpdateDiscovery();

                    foreach (Transform child in transform)
                    {
                        UpdateDesign(child.gameObject);

                        var behaviour = child.GetComponent<CrystalBehaviour>();
                        var sprite = child.GetComponent<SpriteRenderer>();

                        if (sprite.sprite != null)
                        {
                            behaviour.FadeIn(1, 10);
                        }
                    }

                    // If more waves remain, wait BonusDelay seconds and step back to
                    // BonusAnimating for the next one; if none remain, go on to Validating.
                    bonusConf = _bonusConfigurations.FirstOrDefault();

                    if (bonusConf == null)
                    {
                        _bonusDelayTimer = 0;
                        _currentStep += 1;
                    }
                    else
                    {
                        _bonusDelayTimer = BonusDelay;
                        _currentStep -= 1;
                    }
                }
                else
                {
                    _currentStep += 1;
                }

                break;

            case UpdateStep.Validating:
                // When the round is over, the fade-out waits until every effect under ExplosionHub
                // is gone. Until then this step repeats every frame, so the texts below are
                // rewritten and the combo fade is restarted each frame.
                if (IsGameOver)
                {
                    if (ExplosionHub.transform.childCount == 0)
                    {
                        StartCoroutine(FadeOut());
                        _currentStep = UpdateStep.Restarting;
                    }
                }
                else
                {
                    _currentStep = UpdateStep.Resolving;
                }

                // Crystals still needed to reach the target of 80; it shows 0 once the target is
                // passed.
                var remainedCrystalCount = 80 - ResolvedCrystals;
                if (remainedCrystalCount < 0)
                    remainedCrystalCount = 0;

                CrystalLeftComponent.text = remainedCrystalCount.ToString();

                // With a multiplier the text reads, for example, 42 X2; otherwise it shows only
                // the combo points.
                ComboComponent.text = ComboMultiplier > 1 ? $"{LastCombo:N0} X{ComboMultiplier:N0}" : LastCombo.ToString("N0");

                var comboColor = ComboComponent.color;
                comboColor.a = 1;
                ComboComponent.color = comboColor;

                // The combo is shown at full opacity, then after one second it fades at 1 per
                // second; any earlier fade is stopped first.
                if (_comboFadeOut != null)
                    StopCoroutine(_comboFadeOut);

                _comboFadeOut = FadeTextOut(ComboComponent, 0, 1, 1);
                StartCoroutine(_comboFadeOut);
                break;

            case UpdateStep.Restarting:
                // Waits for the FadeOut started by Validating to finish.
                if (!_isFading)
                {
                    var comboColorTemp = ComboComponent.color;
                    comboColorTemp.a = 0;
                    ComboComponent.color = comboColorTemp;

                    // A won round banks its score and raises difficulty and level. A lost round
                    // plays the heart animation with the current life count, then spends one life
                    // and leaves the global score unchanged.
                    if (IsLevelSucceded)
                    {
                        GlobalGameManager.GlobalScore += Score;
                        Difficulty += 1;
                        _level += 1;
                    }
                    else
                    {
                        StartCoroutine(AnimateFailedFader(GlobalGameManager.GlobalLife));
                        GlobalGameManager.GlobalLife -= 1;
                    }

                    // With no lives left, the game-over scene is loaded; InitGame still runs on
                    // this object afterwards.
                    if (GlobalGameManager.GlobalLife == 0)
                    {
                        SceneManager.LoadScene("GameOverScene");
                    }

                    InitGame();
                }

                break;
        }

        // Outside the bloom build-up, bloom falls linearly by 5 per second down to the 0.15 floor,
        // so a bonus flash at 3 fades in about 0.57 s.
        if (_currentStep != UpdateStep.ResolvedAnimating && _bloomEffect.bloom.intensity > 0.15f)
        {
            _bloomEffect.bloom.intensity -= Time.deltaTime * 5;
            if (_bloomEffect.bloom.intensity < 0.15f)
                _bloomEffect.bloom.intensity = 0.15f;
            PostProcessStack.bloom.settings = _bloomEffect;
        }

        // Escape stops the fade-in first so it cannot keep raising exposure while FadeOut lowers
        // it. The menu loads once the fade-out finishes.
        if (!_isLeaveRequested && Input.GetKeyDown(KeyCode.Escape))
        {
            _isLeaveRequested = true;
            StopCoroutine(_moduleFadeIn);
            StartCoroutine(FadeOut());
        }

        if (_isLeaveRequested && !_isFading)
        {
            SceneManager.LoadScene("MenuScene");
        }
    }

    /// <summary>
    /// Counts the displayed number up to destValue, using the text's tag as a lock. A running
    /// update holds the tag as Updating. A newer call clears the tag, which ends the older loop so
    /// that it writes its own final value, then checks again every half second until the tag stays
    /// free. Both tags must exist in the project's tag list.
    /// </summary>
    private IEnumerator UpdateIntValueText(Text text, int destValue)
    {
        while (text.tag == "Updating")
        {
            text.tag = "Untagged";
            yield return new WaitForSeconds(1f / 2f);
        }

        text.tag = "Updating";

        // Parses the shown text back, accepting the thousands separators written by N0, so
        // counting starts from what is on screen.
        var initValue = int.Parse(text.text, System.Globalization.NumberStyles.AllowThousands, System.Globalization.CultureInfo.InvariantCulture);

        // Easing toward destValue only approaches it, and the int cast truncates each step, so
        // each step moves at least 1, or a short frame would stall the loop. The loop stops 15
        // short and the final value is written directly below. If destValue is not above the
        // shown value, the loop never runs.
        var cap = Mathf.Max(initValue, destValue - 15);

        while (initValue < cap && text.tag == "Updating")
        {
            // At 60 fps, counting from 0 toward 1000: (0 + 1000·0.0833)/1.0833 ≈ 76.9 gives 76,
            // then (76 + 83.3)/1.0833 ≈ 147, and so on until the value reaches 985.
            initValue = Mathf.Max(initValue + 1, (int)((initValue + destValue * (5f * Time.deltaTime)) / (1f + 5f * Time.deltaTime)));
            text.text = initValue.ToString("N0");
            yield return null;
        }

        text.text = destValue.ToString("N0");
        text.tag = "Untagged";
    }

    /// <summary>
    /// Refreshes every crystal's own discovery, then lets each bright crystal update its
    /// neighbours; after a Radar bonus, only the first pass runs.
    /// </summary>
    private void UpdateDiscovery()
    {
        foreach (var crystal in Crystals)
        {
            crystal.UpdateDiscovery();
        }

        if (IsRadarActive)
            return;

        foreach (var currentCrystal in Crystals.Where(c => c.ShineLevel == ShineLevel.Bright))
        {
            currentCrystal.UpdateNeighboursDiscovery();
        }
    }

    /// <summary>
    /// Handles every discovered crystal of the chosen type, adds the crystals their neighbours
    /// resolve and those the bonuses chain in, then scores the total. LastCombo = n × floor(n/3) ×
    /// floor(D·D/3), where n is the number resolved and D is Difficulty: n = 7 and D = 3 gives 7 ×
    /// 2 × 3 = 42. With fewer than 3 crystals the middle factor is 0, so the fallback n × D
    /// applies: n = 2 and D = 3 gives 6. LastCombo times ComboMultiplier is added to Score.
    /// </summary>
    private ResolveConfiguration ResolveCrystalType(int crystalType)
    {
        var result = new ResolveConfiguration();

        var currentTypedCrystals = Crystals.Where(c => c.Type == crystalType && c.IsDiscovered).ToList();
        result.ResolvedCrystals.AddRange(currentTypedCrystals);

        // The whole group is handled before any neighbours are resolved, so no ResolveNeighbours
        // call runs while part of the group is still unhandled.
        foreach (var crystal in currentTypedCrystals)
        {
            crystal.Handle();
        }

        foreach (var crystal in currentTypedCrystals)
        {
            result.ResolvedCrystals.AddRange(crystal.ResolveNeighbours());
        }

        // Bonuses run before scoring and before the move is spent, so an ExtraLife gained here
        // offsets the cost of this move.
        HandleBonus(result);

        var resolvedCount = result.TotalResolved;

        LastCombo = resolvedCount * (int)(resolvedCount / 3f) * (int)(Difficulty * (Difficulty / 3f));
        ComboMultiplier = result.ComboMultiplier;

        if (LastCombo == 0)
            LastCombo = resolvedCount * Difficulty;

        Score += LastCombo * ComboMultiplier;

        ResolvedCrystals += resolvedCount;

        // Each resolution costs one move.
        Life -= 1;

        // The round ends when moves run out or all 125 crystals are resolved, and it counts as won
        // only with at least 80 resolved.
        if (Life <= 0 || ResolvedCrystals >= 125)
        {
            IsGameOver = true;
            if (ResolvedCrystals >= 80)
            {
                IsLevelSucceded = true;
            }
        }

        return result;
    }

    /// <summary>
    /// Resolves bonus crystals in waves, each with its own ResolveConfiguration in
    /// conf.ResolvedByBonus that records the bonus cells and the crystals they hit. Plain crystals
    /// that are hit are handled at once; bonus crystals that are hit are only recorded. The next
    /// wave is therefore the bonus crystals among this wave's hits that are still unresolved. The
    /// loop ends with the first wave that reaches none, and Update plays the waves one by one.
    /// </summary>
    private void HandleBonus(ResolveConfiguration conf)
    {
        var bonusCrystals = conf.ResolvedCrystals.Where(c => c.Bonus != Bonus.None).ToList();

        while (bonusCrystals.Any())
        {
            var bonusConf = new ResolveConfiguration();
            conf.ResolvedByBonus.Add(bonusConf);

            foreach (var bonusCrystal in bonusCrystals)
            {
                bonusConf.ResolvedBonus.Add(new BonusConfiguration(bonusCrystal.X, bonusCrystal.Y, bonusCrystal.Bonus));
                bonusCrystal.Handle();

                switch (bonusCrystal.Bonus)
                {
                    case Bonus.Bomb:
                        // A bomb covers the 5 × 5 square around its cell without the four corners,
                        // 21 cells; cells outside the grid, and the empty cell, find no crystal
                        // and are skipped.
                        var xMin = bonusCrystal.X - 2;
                        var xMax = bonusCrystal.X + 2;
                        var yMin = bonusCrystal.Y - 2;
                        var yMax = bonusCrystal.Y + 2;

                        for (var x = xMin; x <= xMax; x++)
                        {
                            for (var y = yMin; y <= yMax; y++)
                            {
                                if ((x == xMin && y == yMin) || (x == xMin && y == yMax) || (x == xMax && y == yMin) || (x == xMax && y == yMax))
                                    continue;

                                var crystalToHandle = Crystals.FirstOrDefault(c => c.X == x && c.Y == y);

                                if (crystalToHandle != null && !crystalToHandle.IsResolved)
                                {
                                    if (crystalToHandle.Bonus == Bonus.None)
                                        crystalToHandle.Handle();

                                    bonusConf.ResolvedCrystals.Add(crystalToHandle);
                                }
                            }
                        }
                        break;
                    case Bonus.Horizontal:
                        // The same y means the same screen row, since y sets the vertical sprite
                        // position.
                        foreach (var crystalToHandle in Crystals.Where(c => c.Y == bonusCrystal.Y))
                        {
                            if (!crystalToHandle.IsResolved)
                            {
                                if (crystalToHandle.Bonus == Bonus.None)
                                    crystalToHandle.Handle();

                                bonusConf.ResolvedCrystals.Add(crystalToHandle);
                            }
                        }
                        break;
                    case Bonus.Vertical:
                        foreach (var crystalToHandle in Crystals.Where(c => c.X == bonusCrystal.X))
                        {
                            if (!crystalToHandle.IsResolved)
                            {
                                if (crystalToHandle.Bonus == Bonus.None)
                                    crystalToHandle.Handle();

                                bonusConf.ResolvedCrystals.Add(crystalToHandle);
                            }
                        }
                        break;
                    case Bonus.Cross:
                        // Cross combines the row and the column of the bonus cell.
                        foreach (var crystalToHandle in Crystals.Where(c => c.X == bonusCrystal.X || c.Y == bonusCrystal.Y))
                        {
                            if (!crystalToHandle.IsResolved)
                            {
                                if (crystalToHandle.Bonus == Bonus.None)
                                    crystalToHandle.Handle();

                                bonusConf.ResolvedCrystals.Add(crystalToHandle);
                            }
                        }
                        break;
                    case Bonus.Radar:
                        // Radar sets every crystal to medium shine and turns off neighbour
                        // discovery for the rest of the round; it adds no crystals to the wave.
                        IsRadarActive = true;
                        foreach (var crystal in Crystals)
                        {
                            crystal.UpdateShine(ShineLevel.Medium);
                        }

                        break;
                    case Bonus.ExtraLife:
                        // Adds a move; the caller subtracts this move's cost afterwards.
                        Life++;
                        break;
                }
            }

            bonusCrystals = bonusConf.ResolvedCrystals.Where(c => c.Bonus != Bonus.None && !c.IsResolved).ToList();
        }
    }

    /// <summary>
    /// Removes the crystal at a cell from both the model and the scene: it is taken out of
    /// Crystals, unlinked by Isolate, cleared from the grid, and its sprite object is destroyed. An
    /// already empty cell returns early, so a crystal listed in several waves is destroyed only
    /// once.
    /// </summary>
    private void DestroyCrystal(int x, int y)
    {
        var crystal = _grid[x, y];
        if (crystal == null)
            return;

        Crystals.Remove(crystal);
        crystal.Isolate();

        _grid[x, y] = null;

        foreach (Transform child in transform)
        {
            var behaviour = child.GetComponent<CrystalBehaviour>();
            if (behaviour.Model == crystal)
            {
                Destroy(child.gameObject);
                break;
            }
        }
    }
}
