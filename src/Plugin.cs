/*
 * Sets up a BepInEx IL2CPP plugin for kill feedback and keeps its settings in step with the cfg
 * file on disk. Load first snapshots the raw cfg text, because bound entries already carry their
 * defaults. It then binds every setting into static ConfigEntry fields that other classes read
 * directly, and resolves the kill-view switches from that snapshot. After that it seeds the
 * hot-reload gate, registers the injected component types, attaches the HUD components, applies
 * Harmony patches, resets tracking state and logs what took effect. While the game runs,
 * TickConfigHotReload goes through the static Instance to check the file at most every 0.25 s.
 * When the gate allows, it reloads with auto-save switched off and marks the change applied only
 * if the file did not change again during the reload.
 */
using System;
using System.IO;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using BepInEx.Unity.IL2CPP;
using HarmonyLib;
using Il2CppInterop.Runtime.Injection;
using Player;
using UnityEngine;

namespace SelroTra.GTFOKillFeed {
    /// <summary>
    /// BepInEx finds and loads the plugin through this attribute. The same GUID string is reused as
    /// the Harmony instance id in Load, so patches made here belong to that id.
    /// </summary>
    [BepInPlugin("SelroTra.GTFOKillFeed", "KillFeed", "1.2.36")]
    public sealed class Plugin : BasePlugin {
        /// <summary>
        /// Assigned as the first step of Load. TickConfigHotReload uses a null-conditional call on
        /// it, so a tick that arrives before Load does nothing.
        /// </summary>
        internal static Plugin? Instance;
        /// <summary>
        /// The migration plan built by scanning the raw cfg before any binding. It stays null until
        /// Load runs, and SoundNow falls back past it while it is null.
        /// </summary>
        internal static SoundConfigPlan? SoundConfig;
        /// <summary>
        /// Owns the HitSound entries whose wording depends on the scanned plan. Several HitSound*
        /// fields below refer to its entries rather than binding their own.
        /// </summary>
        internal static SoundConfigBinding? SoundBinding;
        /// <summary>
        /// The null! initialisers only silence nullable warnings, and every entry is assigned in
        /// Load. LogDamageSwitchReceipts and MarkerChannel still check some of these for null and
        /// treat null as that switch's default.
        /// </summary>
        internal static ConfigEntry<bool> Enabled = null!;
        internal static ConfigEntry<bool> ShowEnemyHealth = null!, ShowDistance = null!;
        internal static ConfigEntry<float> IconSize = null!, CardLifetime = null!, FadeSeconds = null!;
        internal static ConfigEntry<float> HorizontalOffset = null!, VerticalOffset = null!, MaxDistance = null!;
        internal static ConfigEntry<bool> ShowDamageNumbers = null!, ShowShotgunDamageNumbers = null!, MergeShotgunPellets = null!;
        internal static ConfigEntry<float> DamageNumberSize = null!, DamageNumberLifetime = null!, DamageNumberOpacity = null!;
        internal static ConfigEntry<bool> CorpseEffects = null!, CorpseExplosionFx = null!, DamageNumberApproachEffect = null!;
        internal static ConfigEntry<float> CorpseExplosionDelay = null!, CorpseTravelScale = null!;
        internal static ConfigEntry<float> BackgroundOpacity = null!;
        internal static ConfigEntry<float> MinLaunchDistance = null!, MaxLaunchDistance = null!;
        internal static ConfigEntry<bool> CorpseFade = null!;
        internal static ConfigEntry<bool> KillCounterEnabled = null!;
        internal static ConfigEntry<bool> CorpseLaunch = null!, CorpseDismember = null!, CorpseChunks = null!;
        internal static ConfigEntry<bool> CorpseBurstVisual = null!, CorpseBurstSound = null!;
        internal static ConfigEntry<string> DamageNumberWeakspotColor = null!;
        internal static ConfigEntry<bool> TeammateMarkEnabled = null!, TeammateMarkHideDuringEmp = null!, TeammateMarkLogMarks = null!;
        internal static ConfigEntry<string> TeammateMarkIcon = null!, TeammateMarkCustomIcon = null!;
        internal static ConfigEntry<float> TeammateMarkRefDistance = null!, TeammateMarkMinPixels = null!, TeammateMarkMaxPixels = null!, TeammateMarkMaxDistance = null!, TeammateMarkHeadClearance = null!;
        internal static ConfigEntry<int> MaxCards = null!;
        internal static ConfigEntry<bool> HitSoundEnabled = null!, HitSoundMuteVanillaIndicator = null!, DamageFxTiersEnabled = null!, EnemyBarFocusOutlineEnabled = null!, DamageFxPrismaticEnabled = null!;
        internal static ConfigEntry<string> HitSoundStyle = null!;
        internal static ConfigEntry<float> HitSoundVolume = null!, HitSoundMinIntervalSeconds = null!, DamageFxPrismaticThreshold = null!;
        internal static ConfigEntry<bool> HitSoundHitEnabled = null!, HitSoundKillEnabled = null!;
        internal static ConfigEntry<float> HitSoundHitVolume = null!, HitSoundKillVolume = null!;
        internal static ConfigEntry<float> DamageNumberFontWeight = null!;
        /// <summary>
        /// The four tier thresholds are bound as long, so their defaults must be long literals such
        /// as 3000L. A plain int default would pick a different ConfigEntry type.
        /// </summary>
        internal static ConfigEntry<long> DamageFxWhiteThreshold = null!, DamageFxSilverThreshold = null!, DamageFxGoldThreshold = null!, DamageFxDiamondThreshold = null!;
        internal static ConfigEntry<float> KillHeavyHealthThreshold = null!, HitMarkerSize = null!, KillMinorHealthThreshold = null!;
        internal static ConfigEntry<bool> HitMarkerEnabled = null!, HitMarkerHitEnabled = null!, HitMarkerKillEnabled = null!;
        internal static ConfigEntry<string> HitMarkerNormalColor = null!, HitMarkerWeakspotColor = null!, HitMarkerArmorColor = null!, HitMarkerKillColor = null!;
        internal static ConfigEntry<string> KillIconDisplay = null!, KillIconFlyerColor = null!, KillIconArmorFlyerColor = null!;
        internal static ConfigEntry<bool> KillCardEnabled = null!, KillIconHeadEnabled = null!;
        internal static ConfigEntry<float> KillIconHeadOpacity = null!;
        internal static ConfigEntry<string> KillIconViewMode = null!;
        internal static ConfigEntry<float> KillIconLifetime = null!, KillIconGap = null!;
        internal static ConfigEntry<int> KillIconMax = null!;
        internal static ConfigEntry<string> Language = null!;
        /// <summary>
        /// KeyCode entries are bound with UnityEngine enum defaults, so the cfg stores and parses
        /// them as enum names.
        /// </summary>
        internal static ConfigEntry<KeyCode> ToggleKey = null!, PreviewKey = null!;
        internal static ConfigEntry<bool> EnemyBarEnabled = null!;
        internal static ConfigEntry<bool> EnemyBarShowName = null!, EnemyBarShowNumbers = null!, EnemyBarShowWeakspotPart = null!, EnemyBarLogFocus = null!, EnemyBarShowStaggerLine = null!;
        internal static ConfigEntry<float> EnemyBarMaxDistance = null!, EnemyBarHeadOffset = null!, EnemyBarScreenAnchor = null!, EnemyBarVerticalOffset = null!;
        internal static ConfigEntry<float> EnemyBarMinScreenFraction = null!, EnemyBarMaxScreenFraction = null!;
        internal static ConfigEntry<float> EnemyBarWidth = null!, EnemyBarHeight = null!, EnemyBarOpacity = null!, EnemyBarNumberSize = null!;
        internal static ConfigEntry<float> EnemyBarYellowThresholdPercent = null!, EnemyBarRedThresholdPercent = null!;
        internal static ConfigEntry<string> EnemyBarAnchor = null!;
        internal static ConfigEntry<string> EnemyBarNameColor = null!, EnemyBarWeakspotColor = null!, EnemyBarHealthTextColor = null!;
        internal static ConfigEntry<string> EnemyBarFillColor = null!, EnemyBarFillYellowColor = null!, EnemyBarFillRedColor = null!, EnemyBarGhostColor = null!, EnemyBarTrackColor = null!, EnemyBarBorderColor = null!;

        /// <summary>
        /// Decides whether the file's current write time and length count as an external edit that
        /// should be reloaded. It is seeded in InitializeConfigHotReload and told the result of
        /// each attempt through MarkApplied or MarkFailed.
        /// </summary>
        private readonly ConfigHotReloadGate _configReloadGate = new ConfigHotReloadGate();
        /// <summary>
        /// _configCheckAt is the earliest game time for the next disk check. _configReloadWarnings
        /// is shared by initialisation and polling, and the post-increment compare limits warnings
        /// to four in total.
        /// </summary>
        private float _configCheckAt; private int _configReloadWarnings;
        /// <summary>
        /// The damage-switch values last written to the log. They start at the bind defaults (tiers
        /// and prismatic on, approach off), and the forced call at load overwrites them anyway.
        /// </summary>
        private bool _loggedTiers = true, _loggedPrismatic = true, _loggedApproach;

        /// <summary>
        /// The order of steps matters: raw reads come before binds, kill-view resolution comes
        /// after its keys are bound, and type registration comes before AddComponent.
        /// </summary>
        public override void Load() {
            // Set before anything else so that static helpers reached during Load can already find
            // the plugin.
            Instance=this;
            // Read from the raw file, not from bound entries. ApplyKillViewSwitches needs to know
            // which keys the file actually contains, and after Bind every missing key would look
            // present with its default.
            KillViewConfigFile viewConfig=KillViewConfigFile.Read(Config.ConfigFilePath);
            // Scan the raw file before binding: entry.Value already carries the
            // default, and a post-bind file cannot tell legacy from customized.
            SoundConfig=ScanSoundConfig();

            // Config.Bind returns the existing entry if the key is already in the file, otherwise
            // a new one holding the default. The description string becomes the comment written
            // above the key in the cfg.
            Enabled=Config.Bind("General","Enabled",true,"总开关：控制本地玩家的击杀反馈（击杀卡片或头顶击杀图标）。默认 true；关闭后不绘制任何击杀反馈，也不播放击杀音效。保存即热重载。");
            Language=Config.Bind("General","Language","zh","卡片文案语言，默认 zh（中文）。敌人名称仍使用 Hikaria 默认表加自定义覆盖，不受此处影响。保存即热重载。");
            KillCounterEnabled=Config.Bind("KillCounter","Enabled",true,"在本机玩家血条下方右对齐显示三档击杀图标与本次远征击杀数。默认 true；关闭只隐藏计数，仍记录已确认的本机击杀，离开远征清零。保存即热重载。");
            ShowEnemyHealth=Config.Bind("Card","ShowEnemyMaxHealth",true,"在击杀卡片上显示敌人最大生命值。默认 true；关闭后卡片只显示距离与名称，不显示血量。保存即热重载。");
            ShowDistance=Config.Bind("Card","ShowDistance",true,"显示本地玩家在击杀瞬间与敌人的距离。默认 true。保存即热重载。");
            ShowDamageNumbers=Config.Bind("DamageNumbers","Enabled",true,"显示本地造成的护甲、普通与弱点伤害数字。默认 true；关闭后不绘制任何伤害数字，棱彩与档位效果也一并停止。保存即热重载。");
            ShowShotgunDamageNumbers=Config.Bind("DamageNumbers","ShowShotgunDamageNumbers",true,"在 DamageNumbers/Enabled 开启时单独控制霰弹枪伤害数字。默认 true；关闭只影响霰弹枪，其余武器照常显示。保存即热重载。");
            MergeShotgunPellets=Config.Bind("DamageNumbers","MergeShotgunPellets",true,"把同一枪打在同一敌人身上的多颗弹丸合并成一个数字。默认 true；关闭后每颗弹丸单独显示。合并按一次开火计算：弹丸在后续帧陆续结算仍算同一枪（窗口上限 0.5 秒，距最后一颗 0.05 秒静默即提前结算），两次开火绝不合并。保存即热重载。");
            DamageNumberSize=Config.Bind("DamageNumbers","FontSize",27f,"伤害数字的基础字号（1080p 像素）。默认 27，夹取 16–42；实际大小还会按命中类型（弱点 ×1.18、护甲 ×0.82）与弹出动画缩放。保存即热重载。");
            DamageNumberLifetime=Config.Bind("DamageNumbers","Lifetime",0.72f,"伤害数字的存活时间（秒）。默认 0.72，夹取 0.35–1.2。保存即热重载。");
            DamageNumberApproachEffect=Config.Bind("DamageNumbers","ApproachEffect",false,"伤害数字是否朝玩家视点飞行。默认 false：数字在命中点浮现，按原轨迹上飘并淡出（不朝屏幕中心汇聚、不做穿身两段、不随飞行放大，大小只用 FontSize 与弹出缩放），与初版表现逐值一致。改为 true 时普通数字沿随机弹道穿身飞过、棱彩数字朝视点俯冲并放大。该键只影响轨迹：透明度、字号、描边、弱点与护甲装饰、队列上限、淡出曲线都不变。与 DamageFx/PrismaticEnabled、DamageFx/TiersEnabled 互相独立。保存即热重载，屏幕上已有的数字下一帧即按新值重绘。");
            DamageNumberOpacity=Config.Bind("DamageNumbers","Opacity",1f,"伤害数字的整体不透明度，范围 0–1。默认 1：与原有淡出相乘恰好一次，画面与旧版逐值一致；0 完全不绘制（正文与全部 8 道描边都不提交）；0.5 为半透明。越界夹取，NaN/Infinity 回落 1。该乘数同时作用于正文与描边；弱点颜色自带的 alpha 仍只参与正文一次。保存即热重载，已在屏幕上的数字立即按新值绘制。");
            CorpseEffects=Config.Bind("Corpse","Enabled",true,"本地纯视觉尸体反馈：击飞、断肢与延迟血液爆裂，不产生任何额外伤害、不改变伤害数值。默认 true。保存即热重载。");
            CorpseExplosionDelay=Config.Bind("Corpse","ExplosionDelay",0.1f,"尸体爆裂特效的延迟（秒）。默认 0.1，夹取 0.1–1.5。只决定特效与音效的时机，不影响击飞、断肢与死亡统计。保存即热重载。");
            CorpseTravelScale=Config.Bind("Corpse","TravelScale",1f,"在 Min/MaxLaunchDistance 之上再乘的击飞距离倍数，范围 0.5–1.5，默认 1。自 1.2.16 起该预算会真正反解成水平初速，不再叠在 12 m 的固定地板上，绝对上限仍是 40 m。保存即热重载。");
            MinLaunchDistance=Config.Bind("Corpse","MinLaunchDistance",12f,"标准体型敌人、爆裂伤害为零时的最短击飞预算（米）。默认 12，夹取 0.5–30，并按写入的值直接生效——1.2.15 会把 3.8 这类小值悄悄抬成 12，本版已移除该地板。预算会按阻力与滞空时间反解成水平初速，因此尸体实际落点接近这个距离；只有 40 m 绝对上限与由预算推导的速度上限会缩短它。日志 [CORPSE] 的 travel=/speed=/distance= 可用于对账。保存即热重载。");
            MaxLaunchDistance=Config.Bind("Corpse","MaxLaunchDistance",18f,"爆裂伤害满值时的最远击飞预算（米）。默认 18，夹取 0.5–30，且永不低于 MinLaunchDistance；NaN 回落 18。爆裂伤害在这两个值之间插值，所以伤害会真正改变击飞距离；施加的初速由该预算推导，不再是 1.2.15 固定的 4.2–8.6 m/s。保存即热重载。");
            IconSize=Config.Bind("Layout","IconSize",46f,"击杀卡片图标的边长（屏幕像素）。默认 40，夹取 26–76，并随分辨率缩放。保存即热重载。");
            CardLifetime=Config.Bind("Layout","CardLifetime",2.6f,"每张击杀卡片可见的秒数。默认 3.5。若头顶图标要到更晚才消失，卡片寿命会自动延长到图标到期加淡出。保存即热重载。");
            FadeSeconds=Config.Bind("Layout","FadeSeconds",0.45f,"卡片淡出所用的秒数。默认 0.35。保存即热重载。");
            HorizontalOffset=Config.Bind("Layout","HorizontalOffset",0f,"相对屏幕中心的水平像素偏移，正值向右。默认 0。保存即热重载。");
            VerticalOffset=Config.Bind("Layout","VerticalOffset",0f,"相对默认下方居中锚点的垂直像素偏移，正值向下。默认 0。保存即热重载。");
            MaxDistance=Config.Bind("Layout","MaxDistance",999f,"距离显示上限（米）。超过该值的距离显示为 <数值>m+。默认 999。保存即热重载，已在屏幕上的卡片会立即按新上限重算。");
            // Bound as int, so any cap or range described in the text has to be enforced by the
            // code that reads MaxCards.
            MaxCards=Config.Bind("Layout","MaxCards",3,"同时显示的击杀卡片上限，1–6。默认 3；满时移除最旧的一张。保存即热重载。");
            BackgroundOpacity=Config.Bind("Layout","BackgroundOpacity",0f,"击杀卡片底板的不透明度：0（默认）= 完全透明，只画图标与文字；0.9 = 接近实心。夹取 0–0.9，文字自身对比度不受影响。保存即热重载。");
            ToggleKey=Config.Bind("Input","ToggleKey",KeyCode.F7,"显示/隐藏击杀反馈（头顶图标或卡片）、焦点血条与倒地队友标记的按键。默认 F7；写 None 关闭该按键。");
            PreviewKey=Config.Bind("Input","PreviewKey",KeyCode.F9,"生成预览的按键：三类伤害数字、两类击杀卡片，以及九宫格「档位 × 飞行」头顶图标。默认 F9；写 None 关闭预览。");
            EnemyBarEnabled=Config.Bind("EnemyBar","Enabled",true,"在准星聚焦的敌人上方显示一条细血条。默认 true。与击杀卡片共用 F7 显隐。保存即热重载。");
            EnemyBarMaxDistance=Config.Bind("EnemyBar","MaxDistance",60f,"超过该距离（米）的聚焦敌人不再显示血条。默认 60，夹取 5–300。保存即热重载。");
            EnemyBarAnchor=Config.Bind("EnemyBar","Anchor","Head","血条位置。Head（默认）把血条锚在敌人头顶并随目标移动；Screen 把它固定在配置好的屏幕上方区域。非法值回落 Head。保存即热重载。");
            EnemyBarHeadOffset=Config.Bind("EnemyBar","HeadOffsetMetres",0.12f,"Head 模式下在模型顶端之上、内置余量之外再加的米数。默认 0.3，夹取 0–2。头顶击杀图标会再叠加这一值以保持间隙。保存即热重载。");
            EnemyBarScreenAnchor=Config.Bind("EnemyBar","ScreenAnchorFraction",0.3f,"Screen 模式下血条的垂直位置，按屏幕高度从顶部起算的比例。默认 0.18，夹取 0.05–0.95。保存即热重载。");
            EnemyBarVerticalOffset=Config.Bind("EnemyBar","VerticalOffset",-8f,"血条锚点的像素微调，负值向上。默认 0，夹取 -400–400。保存即热重载。");
            EnemyBarMinScreenFraction=Config.Bind("EnemyBar","MinScreenFraction",0.1f,"允许区域的顶边，按屏幕高度比例表示。默认 0.02。保存即热重载。");
            EnemyBarMaxScreenFraction=Config.Bind("EnemyBar","MaxScreenFraction",0.46f,"允许区域的底边，按屏幕高度比例表示；用于让血条避开准星与画面中心。默认 0.45。保存即热重载。");
            EnemyBarWidth=Config.Bind("EnemyBar","BarWidth",200f,"血条长度（1080p 像素），随分辨率缩放。默认 220，夹取 90–420。保存即热重载。");
            EnemyBarHeight=Config.Bind("EnemyBar","BarHeight",5f,"血条厚度（1080p 像素），随分辨率缩放。默认 5，夹取 2–16。保存即热重载。");
            EnemyBarOpacity=Config.Bind("EnemyBar","Opacity",0.55f,"血条整体不透明度，范围 0.15–1。默认 0.85：清晰可读但不挡视野。颜色自带的 alpha 会再乘一次。保存即热重载。");
            EnemyBarShowName=Config.Bind("EnemyBar","ShowName",true,"在血条旁显示敌人名称，取自与击杀卡片相同的名称表。默认 true。保存即热重载。");
            EnemyBarShowNumbers=Config.Bind("EnemyBar","ShowNumbers",true,"在名称旁显示剩余/最大血量数值。默认 true。保存即热重载。");
            EnemyBarNumberSize=Config.Bind("EnemyBar","NumberSize",12f,"标签字号（1080p 像素）。默认 12，夹取 8–22。保存即热重载。");
            EnemyBarYellowThresholdPercent=Config.Bind("EnemyBar","YellowThresholdPercent",66f,"生命百分比等于或低于该值时使用黄色填充，夹取 0–100。默认 66。保存即热重载。");
            EnemyBarRedThresholdPercent=Config.Bind("EnemyBar","RedThresholdPercent",33f,"生命百分比等于或低于该值时使用红色填充，夹取 0 到黄色阈值之间。默认 33。保存即热重载。");
            EnemyBarShowWeakspotPart=Config.Bind("EnemyBar","ShowWeakspotPart",true,"在血条上方显示每个已确认的弱点部位及其当前伤害倍率。默认 true；关闭 ShowName 时这些标签一并隐藏。保存即热重载。");
            EnemyBarShowStaggerLine=Config.Bind("EnemyBar","ShowStaggerLine",true,"在血条下方用固定浅绿 #78DCA0 显示硬直行，每项只给一个理论最大阈值：[四肢：最大值][躯体：最大值][普通(阈值)：阈值]，并与怪物名称实际第一个字左端对齐（隐藏名称时对齐血条左边）。同组只取最大值：上限 40 与 60 的部位只显示 60，不显示区间、不显示最小值。部位来自伤害肢体自己的解剖枚举 CD_BodypartType（m_destruction.m_bodyPart）：上/下臂、上/下腿 → 四肢，胸/腹/胯 → 躯体；头、Unspecified 与未知/模组值不并入两组，绝不按数值大小、数组下标、怪物名或 ID 猜。四肢/躯体只读该组可确认的未毁可破部位的固定上限 m_healthMax（不读当前耐久 m_health，不写当前/上限）。普通硬直独立取 DamageUntilHitreact 本身（GameAssembly 0x137E570 已核实为同一单位下的绝对伤害预算；不乘 HealthMax、不减累计值）。数值按游戏真实值显示（往返一致，不四舍五入、不截断为固定上限），宽度由现有布局缩放/夹取。没有有效项就整项省略（不写“—”、不伪造 0、不写免疫），三项都没有时整行不绘制、不占位，换行按实际项数计算也不会留下空行。部位项必须有正向证据：只有游戏自带 HitreactOnLimbDestruction 为 Micro/Light/Heavy 时才显示；None、Unspecified、死亡类反应、未知/模组值与读取失败都省略这两项（省略不等于免疫）。切怪立刻按新目标重建、旧目标数字不会串用，目标丢失后该行随目标消失。名称隐藏、Head/Screen、边缘与 F7 均保持。独立开关，默认 true，热重载，不影响名称/弱点/结沫颜色与不透明度。");
            EnemyBarNameColor=Config.Bind("EnemyBar","NameColor","#E8ECEB","敌人名称文字颜色，格式 #RRGGBB 或 #RRGGBBAA。默认 #E8ECEB，非法值回落默认。保存即热重载。");
            EnemyBarWeakspotColor=Config.Bind("EnemyBar","WeakspotColor","#EF4C4C","弱点部位文字颜色，格式 #RRGGBB 或 #RRGGBBAA。默认红色 #EF4C4C，非法值回落默认。保存即热重载。");
            EnemyBarHealthTextColor=Config.Bind("EnemyBar","HealthTextColor","#E8ECEB","血量数值文字颜色，格式 #RRGGBB 或 #RRGGBBAA。默认 #E8ECEB，非法值回落默认。保存即热重载。");
            EnemyBarFillColor=Config.Bind("EnemyBar","FillColor","#E8ECEB","生命填充颜色（高于黄色阈值时），格式 #RRGGBB 或 #RRGGBBAA。默认 #E8ECEB，非法值回落默认。保存即热重载。");
            EnemyBarFillYellowColor=Config.Bind("EnemyBar","FillYellowColor","#E6B84C","黄色生命填充颜色，格式 #RRGGBB 或 #RRGGBBAA。默认 #E6B84C，非法值回落默认。保存即热重载。");
            EnemyBarFillRedColor=Config.Bind("EnemyBar","FillRedColor","#EF4C4C","红色生命填充颜色，格式 #RRGGBB 或 #RRGGBBAA。默认 #EF4C4C，非法值回落默认。保存即热重载。");
            EnemyBarGhostColor=Config.Bind("EnemyBar","GhostColor","#A8B0B2","掉血后残影（上一次血量）的颜色，格式 #RRGGBB 或 #RRGGBBAA。默认 #A8B0B2，非法值回落默认。保存即热重载。");
            EnemyBarTrackColor=Config.Bind("EnemyBar","TrackColor","#161A1C","空血槽（底色）颜色，格式 #RRGGBB 或 #RRGGBBAA。默认 #161A1C，非法值回落默认。保存即热重载。");
            EnemyBarBorderColor=Config.Bind("EnemyBar","BorderColor","#0B0E10","血条边框与文字阴影颜色，格式 #RRGGBB 或 #RRGGBBAA。默认 #0B0E10，非法值回落默认。保存即热重载。");
            EnemyBarLogFocus=Config.Bind("EnemyBar","LogFocus",false,"记录焦点被接受或拒绝的原因，用于排查改过的敌人为何一直不显示血条。默认 false（不输出）；开启后每个原因有独立输出上限。保存即热重载。");
            // Bound with a default of false, unlike the other Corpse switches bound around it,
            // which default to true.
            CorpseExplosionFx=Config.Bind("Corpse","ExplosionFx",false,"播放游戏原生的 FXC_FlyerDeath 尸体爆裂特效及其爆裂音效。默认 false（关闭）：击飞、断肢、碎块、隐藏租约回收与死亡统计都不受影响。热关闭时会同时清空待播的合并音效。保存即热重载。");
            CorpseFade=Config.Bind("Corpse","FadeEffect",true,"尸体被隐藏时用游戏原生 DecayEffect 在约 0.5 秒内溶解消失，而不是瞬间消失。默认 true：只驱动尸体自己身上、而且游戏已经武装好的那份原生 Decay 组件——只调用 Play(0.5f)，绝不调用 Initialize，要求它的 m_targetRenderer 仍然有效，并用 m_playing 确认真的开始。该组件缺失或不安全时，从游戏原生 Decay 池借用一具实例，并按游戏自己的方式武装它（Decay.Initialize 后回读 m_targetRenderer，确认它确实指向这具尸体的 renderer）才 Play；武装抛异常或绑定到别的 renderer 时立刻 Cleanup+Return 恰好一次并记 reason=pool-arm-failed（未武装则记 pool-unverifiable），这些情况最终仍是瞬间隐藏。绝不销毁任何对象。若其它模组 patch 过 Decay.Play、prefab 或池不可用、或游戏暂停，同样回落为瞬间隐藏。每次溶解都可能播放游戏自己的 MEDIUM_CORPSE_DECOMP 尸体分解音——该音属于原生 decay，不受 Corpse/ExplosionFx 控制，这里也绝不使用被关掉的 ENEMYEXPLODE 爆裂音。关闭后从下一具尸体起完全不做溶解。保存即热重载。");
            CorpseLaunch=Config.Bind("Corpse","Launch",true,"本地尸体被击飞：按 MinLaunchDistance/MaxLaunchDistance 与 TravelScale 施加初速。默认 true，与 1.2.16 行为一致。父开关 Corpse/Enabled 关闭时无效；关闭本项只去掉击飞与速度上限，断肢、碎块、爆裂与隐藏/回收租约照旧。保存即热重载。");
            CorpseDismember=Config.Bind("Corpse","Dismember",true,"尸体断肢：破坏肢体网格并触发游戏原生 Destruction 事件。默认 true，与 1.2.16 行为一致。关闭后不再调用 BreakLimbs（既不破坏肢体也不触发原生 GibData）；击飞、爆裂、隐藏与回收不受影响。父开关 Corpse/Enabled 关闭时无效。保存即热重载。");
            CorpseChunks=Config.Bind("Corpse","Chunks",true,"断肢产生的碎块（原生 CD_Gib）是否由本插件捕获并加初速、缩放与限距。默认 true，与 1.2.16 行为一致。关闭后碎块仍由游戏原生逻辑生成与回收，本插件不登记、不施加初速、不缩放、不限距；断肢、击飞、爆裂与队列回收不受影响。父开关 Corpse/Enabled 关闭时无效。保存即热重载。");
            CorpseBurstVisual=Config.Bind("Corpse","BurstVisual",true,"爆裂视觉：原生 FXC_FlyerDeath 特效，按体型与力度可能有多段。默认 true，与 1.2.16 行为一致。父开关 Corpse/Enabled 与 Corpse/ExplosionFx 任一关闭时无效（ExplosionFx 仍是爆裂的总开关）；关闭本项只停视觉，爆裂音效仍按 BurstSound 播放。保存即热重载。");
            CorpseBurstSound=Config.Bind("Corpse","BurstSound",true,"爆裂音效：内置爆裂 WAV，读取失败时回落原生 ENEMYEXPLODE。默认 true，与 1.2.16 行为一致。父开关同上；关闭本项只停音效并清空待播的合并音效，视觉不受影响。保存即热重载。");
            DamageNumberFontWeight=Config.Bind("DamageNumbers","FontWeight",1f,"伤害数字笔画粗细，范围 0–2。默认 1：与已发布画面一致的 Bold 字面。0.5 以下切换为 Normal（细）字面并把描边收到 0.9–1.35 px；1 以上额外把正文在半径 0–0.55 px 的小圆上叠印 4 次，真正加粗笔画（描边到 2.3 px）。越界夹取，NaN/Infinity 回落 1。保存即热重载，屏幕上的数字立即变粗细。");
            DamageNumberWeakspotColor=Config.Bind("DamageNumbers","WeakspotColor","#E5484D","弱点伤害数字的颜色，格式 #RRGGBB 或 #RRGGBBAA。默认克制的深红 #E5484D，非法值回落琥珀色。普通数字保持中性白、护甲数字保持固定灰蓝、击杀卡片标题保持琥珀，均不受此键影响。保存即热重载。");
            TeammateMarkEnabled=Config.Bind("TeammateMark","Enabled",true,"在每名倒地队友（真人与机器人，绝不含本地玩家）头顶绘制深红色标记。默认 true。保存即热重载。");
            TeammateMarkIcon=Config.Bind("TeammateMark","Icon","Cai","随包标记：Cai = 菜（默认）、Ruo = 鶸、Si = 死、Sha = 殺。也接受汉字本身 cai/ruo/si/sha 的写法（菜/鶸/死/殺）与拼音别名 cai/ruo/si/sha（以及 weak/1/2/3/4）；无法识别时回落 Cai。保存即热重载。");
            TeammateMarkCustomIcon=Config.Bind("TeammateMark","CustomIconPath","","自己的透明 PNG。以盘符或根目录开头的值（例如 C:\\Pictures\\mymark.png）按本机绝对路径使用；其它任何值按相对插件目录的 Assets\\icons 解析（例如 teammate-downed-sha.png 或 mymark.png）。留空或读取失败时保留所选随包图；文件路径或内容变化都会热重载。网络/UNC 路径会被拒绝。");
            TeammateMarkRefDistance=Config.Bind("TeammateMark","RefDistanceMetres",8f,"标记达到基准尺寸时对应的距离（米）。默认 8，夹取 1–30。保存即热重载。");
            TeammateMarkMinPixels=Config.Bind("TeammateMark","MinPixels",26f,"标记的最小边长（1080p 像素），保证远处的「鶸」也可辨认。默认 26，夹取 13–96。保存即热重载。");
            TeammateMarkMaxPixels=Config.Bind("TeammateMark","MaxPixels",42f,"标记的最大边长（1080p 像素），同时受屏幕高度 5% 的上限约束。默认 42，夹取 13–96。保存即热重载。");
            TeammateMarkMaxDistance=Config.Bind("TeammateMark","MaxDistanceMetres",60f,"超过该距离（米）的队友不再显示标记。默认 60，夹取 1–500。保存即热重载。");
            TeammateMarkHeadClearance=Config.Bind("TeammateMark","HeadClearanceMetres",0.05f,"沿头部锚点自身朝上方向额外抬起的米数。默认 0.05，夹取 0–2。保存即热重载。");
            TeammateMarkHideDuringEmp=Config.Bind("TeammateMark","HideDuringEMP",false,"false（默认）表示 EOSExt_EMP 脉冲期间标记照常显示。true 时在 EMPPlayerHudHandler.Instance.IsEMPed() 为真期间隐藏；关闭时完全跳过该反射探测，且探测失败绝不误隐藏。保存即热重载。");
            TeammateMarkLogMarks=Config.Bind("TeammateMark","LogMarks",false,"记录解析到的头部锚点与名单变化，用于排查改过的玩家模型为何一直不显示标记。默认 false（不输出）；开启后每个原因有独立输出上限。保存即热重载。");
            // Sound bindings are created by SoundConfigBinding so the section can
            // be phrased to match the file on disk (legacy vs split).
            SoundBinding=SoundConfigBinding.Bind(Config,SoundConfig);
            // These fields alias entries created by SoundConfigBinding. Reading them reads the
            // same entries that SoundBinding.Current combines in SoundNow.
            HitSoundEnabled=SoundBinding.Master;
            HitSoundHitEnabled=SoundBinding.HitEnabled;
            HitSoundKillEnabled=SoundBinding.KillEnabled;
            HitSoundHitVolume=SoundBinding.HitVolume;
            HitSoundKillVolume=SoundBinding.KillVolume;
            // Style is bound directly on Config rather than through SoundBinding, so its wording
            // does not depend on the migration plan.
            HitSoundStyle=Config.Bind("HitSound","Style","BF5","音效风格：BF1、BF5（默认）或 BF6；无法识别时回落 BF5。素材只对击杀音（light/medium）与 BF1 的命中音提供风格变体，因此 BF1/BF6 复用 BF5 的命中与弱点文件，详见 reports/feature-1.2.12-analysis.md。保存即热重载。");
            // The legacy single volume entry from the binding. The startup log reports it as
            // "volume".
            HitSoundVolume=SoundBinding.LegacyVolume;
            HitSoundMuteVanillaIndicator=Config.Bind("HitSound","MuteVanillaIndicator",false,"静音原版命中确认提示层（按当前游戏版本能暴露的范围）：白名单固定三项（BULLETHITENEMYINDICATOR、BULLETHITENEMYLOCALINDICATOR、BULLETHITENEMYWEAKSPOTLOCALINDICATOR），而现售 GTFO 构建里只有两个 *LOCALINDICATOR* 能在 AK.EVENTS 上解析到；BULLETHITENEMYINDICATOR 只存在于 AK.BUSSES（总线表而非事件 id），因此不会被解析，那一层仍会响——本项并不承诺三项全部静音，日志会报未解析数量。子弹打中敌人身体的事件（BULLETHITENEMYLOCAL/SYNC、BULLETHITENEMYWEAKSPOTLOCAL/SYNC）与其它所有 Wwise 事件完全不动。默认 false：原版提示音保持可听，需要时自行打开。与 HitSound/Enabled、Volume、Style 互相独立，在下一个 CellSound.Post 生效。保存即热重载。");
            HitSoundMinIntervalSeconds=Config.Bind("HitSound","MinIntervalSeconds",0.05f,"两个命中音之间（以及独立的两个击杀音之间）的最小间隔秒数。默认 0.05，夹取 0.02–3.0，NaN 回落 0.05。保存即热重载。");
            // Defaults: Prismatic on at 60, tiers on.
            DamageFxPrismaticEnabled=Config.Bind("DamageFx","PrismaticEnabled",true,"是否启用棱彩外观。默认 true；关闭后不再绘制全息箔（8 向粉彩外圈、光晕环、浮雕高光与粉彩主体），也不做棱彩轨迹与飞行放大，该数字按普通数字渲染（仍受 DamageFx/TiersEnabled 与 DamageNumbers/ApproachEffect 控制）。与 PrismaticThreshold 是「与」的关系：阈值为 0 或本项为 false 都会关闭棱彩，任一开启都仍可能因另一项而关闭。三个开关彼此独立。保存即热重载，屏幕上的数字立即按新值重绘。");
            // A float threshold. The [DAMAGEFX] prismatic receipt prints it alongside the
            // prismatic switch.
            DamageFxPrismaticThreshold=Config.Bind("DamageFx","PrismaticThreshold",60f,"单次伤害严格大于该值时，这一个伤害数字绘制为棱彩（色相循环）。默认 60：60.0 不触发、60.01 触发。夹取 0–1000000，NaN 回落 60；写 0 等同于关闭棱彩（与 DamageFx/PrismaticEnabled 任一关闭即关闭）。只有 DamageFx/PrismaticEnabled 为 true 时才会真正画出箔材质。保存即热重载。");
            DamageFxTiersEnabled=Config.Bind("DamageFx","TiersEnabled",true,"按本关累计伤害给伤害数字上档位色：白、银、金、钻（取已达成的最高档；阈值是下面四个键）。默认 true；关闭后移除累计伤害档位的描边与主体色（含棱彩开启时内圈的档位色），主体颜色回到普通/弱点/护甲各自的颜色、描边回到深色环。若棱彩开启（DamageFx/PrismaticEnabled，默认 true），该数字的箔外观（双环与光晕、浮雕高光、主体箔色）不受本项影响，本项只决定档位是否上墨。累计值仍照常记录、不会清零，每次换关时重置（暂停、EMP 与改配置都不会重置）。与棱彩、轨迹开关互相独立。保存即热重载。");
            // The four tier thresholds are bound independently here, so any ordering between them
            // has to be applied by whatever code reads them.
            DamageFxWhiteThreshold=Config.Bind("DamageFx","WhiteThreshold",3000L,"本关累计伤害达到该值时进入白档。默认 3000。写 0 或负数回落默认，夹取 1–1000000000；高于下一档的值会被压回下一档（四档永不倒置，每一档都可达）。保存即热重载。");
            DamageFxSilverThreshold=Config.Bind("DamageFx","SilverThreshold",5000L,"本关累计伤害达到该值时进入银档。默认 5000。夹取与阶梯规则同 WhiteThreshold：不会低于白档，高于金档时被压回金档。保存即热重载。");
            DamageFxGoldThreshold=Config.Bind("DamageFx","GoldThreshold",10000L,"本关累计伤害达到该值时进入金档。默认 10000。夹取与阶梯规则同 WhiteThreshold：不会低于银档，高于钻档时被压回钻档。保存即热重载。");
            DamageFxDiamondThreshold=Config.Bind("DamageFx","DiamondThreshold",20000L,"本关累计伤害达到该值时进入钻档。默认 20000。夹取规则同 WhiteThreshold，且永不低于金档。保存即热重载。");
            // Bound as float even though its range is large, so comparisons against enemy health
            // are done in float.
            KillHeavyHealthThreshold=Config.Bind("KillIcon","HeavyHealthThreshold",1000f,"敌人血量池大于等于该值时使用 BFV 重型（齿轮）击杀图标，同时它就是击杀音效的 BOSS 档线——一个键、一条线，图标与 BOSS 档永远一致。默认 1000，夹取 1–1000000000，NaN 回落 1000。旧 cfg 把该值设在 120 以下时保留原值（ELITE 区间随之空掉）。保存即热重载，在下一次计入击杀时生效。");
            KillMinorHealthThreshold=Config.Bind("KillIcon","MinorHealthThreshold",120f,"MINOR 与 ELITE 之间的分界：HealthMax 低于该值为 MINOR。默认 120，夹取 1–1000000000；NaN/Infinity 或非正值回落 120。BOSS 线不在这里，而是既有的 KillIcon/HeavyHealthThreshold，所以图标与 BOSS 档不可能互相矛盾。若重型线不高于本行，ELITE 区间为空（低于重型线是 MINOR，达到即 BOSS）——这是保留既有值的确定性结果，不会有任何代码改写它。保存即热重载，在下一次计入击杀时生效。");
            HitMarkerEnabled=Config.Bind("HitMarker","Enabled",true,"用 BFV 命中/击杀线条替换原版标记，画在游戏上报的世界位置上：普通命中为白色 X、弱点命中为橙色 X、护甲命中为青色四角括号、击杀为更重的红色线条。默认 true；改成 false 完全恢复原版视觉。若替换无法绘制（开关关闭、图标缺失、相机或投影失败、友伤、零伤害命中），该次事件保留原版标记，反馈不会丢失。保存即热重载。");
            // Both children default true and are gated by the parent, so the
            // default behaviour (parent on) is unchanged. The two stay separate:
            // disabling hits must not also hide the kill marker.
            HitMarkerHitEnabled=Config.Bind("HitMarker","HitEnabled",true,"命中标记（普通 X、弱点 X、护甲四角括号）独立开关，默认 true，与 1.2.16 行为一致。父开关 HitMarker/Enabled 关闭时无效；关闭本项仍会显示击杀标记。保存即热重载。");
            HitMarkerKillEnabled=Config.Bind("HitMarker","KillEnabled",true,"击杀标记（更重的红色线条）独立开关，默认 true，与 1.2.16 行为一致。父开关 HitMarker/Enabled 关闭时无效；关闭本项仍会显示命中标记。两者互不影响。保存即热重载。");
            HitMarkerSize=Config.Bind("HitMarker","Size",64f,"线条基础尺寸（1080p 像素）：弱点线条放大 18%，护甲括号缩小 8%，击杀线条放大 35%。默认 64，夹取 16–200，NaN 回落 64。保存即热重载。");
            HitMarkerNormalColor=Config.Bind("HitMarker","ColorNormal","#FFFFFF","普通命中 X 的颜色，格式 #RRGGBB 或 #RRGGBBAA。默认 #FFFFFF，非法值回落白色。保存即热重载。");
            HitMarkerWeakspotColor=Config.Bind("HitMarker","ColorWeakspot","#FF8C00","弱点命中 X 的颜色，格式 #RRGGBB 或 #RRGGBBAA。默认 #FF8C00（BFV 中橙），非法值回落默认。保存即热重载。");
            HitMarkerArmorColor=Config.Bind("HitMarker","ColorArmor","#49ADC9","护甲命中括号的颜色，格式 #RRGGBB 或 #RRGGBBAA。默认 #49ADC9（BFV 辅助青），非法值回落默认。保存即热重载。");
            HitMarkerKillColor=Config.Bind("HitMarker","ColorKill","#B92828","击杀线条的颜色，格式 #RRGGBB 或 #RRGGBBAA。默认 #B92828（BFV 重红），使击杀不会被看成又一次命中；非法值回落默认。保存即热重载。");
            // Legacy view-mode key, kept for upgraded installs (see KillViewPolicy).
            KillIconDisplay=Config.Bind("KillIcon","Display","","旧版兼容键。从旧版升级且尚未明确使用 KillIcon/HeadEnabled、Card/Enabled 的用户，本键仍按旧语义生效：Head 或无法识别的值 = 头顶图标开、卡片关；Card/Cards = 头顶图标关、卡片开。修改后保存即热重载，下一次 Reload 生效；ViewMode 会记录 Legacy:Head/Legacy:Card。显式设置两个新开关后本键不再生效（ViewMode=Explicit），程序不改写它的既有值。");
            // Two independent directions: the card defaults on, the head icon off.
            KillCardEnabled=Config.Bind("Card","Enabled",true,"击杀卡片开关，默认 true。与头顶图标完全独立：两者可同时开启并同时显示，也可只开其一。F7 与 General/Enabled 仍然同时管住两种呈现。保存即热重载。");
            KillIconHeadEnabled=Config.Bind("KillIcon","HeadEnabled",false,"头顶击杀图标开关，默认 false。与击杀卡片完全独立：两者可同时开启并同时显示。图标在击杀瞬间冻结世界锚点，画在敌人头顶；与当前屏幕投影重叠的可见怪物 hitbox 会把图标整体上移，屏幕顶端放不下时该项安全隐藏（不会强行开启卡片）。F7 与 General/Enabled 仍然同时管住两种呈现。保存即热重载。");
            KillIconHeadOpacity=Config.Bind("KillIcon","Opacity",0.5f,"头顶击杀图标与飞行徽记的不透明度，范围 0–1。默认 0.5；越界夹取，NaN/Infinity 回退 0.5。该值只与生命周期淡入淡出相乘一次。保存即热重载。");
            // Written by ApplyKillViewSwitches through a setter lambda, both at load and on every
            // hot reload.
            KillIconViewMode=Config.Bind("KillIcon","ViewMode","","内部迁移状态，请勿手动修改：Legacy:Head/Legacy:Card 表示仍由旧 Display 驱动；Explicit 表示使用两个独立新开关。默认空；新装、旧版升级和热重载由插件维护。");
            KillIconLifetime=Config.Bind("KillIcon","HeadLifetime",2.2f,"头顶击杀图标可见的秒数，夹取 0.4–6。默认 2.2。图标锚点在击杀瞬间冻结，寿命只控制淡入淡出。保存即热重载。");
            KillIconMax=Config.Bind("KillIcon","HeadMaxIcons",6,"同时存在的头顶击杀图标上限，夹取 1–12。默认 6；满时先丢弃最旧的。保存即热重载。");
            KillIconGap=Config.Bind("KillIcon","HeadGapMetres",0.3f,"敌人头部点与击杀图标之间的额外世界余量（米），夹取 0–2。默认 0.30。EnemyBar/Anchor 为 Head 时血条自身的头部偏移会再叠加，因此图标始终与血条保持间隙。保存即热重载。");
            KillIconFlyerColor=Config.Bind("KillIcon","FlyerColor","#8FD3E8","飞行敌人击杀图标下方翼形 chevron 的颜色，格式 #RRGGBB 或 #RRGGBBAA。默认 #8FD3E8；形状本身已能区分飞行，此颜色只是重复编码，非法值回落默认。保存即热重载。");
            KillIconArmorFlyerColor=Config.Bind("KillIcon","ArmorFlyerColor","#E6AB57","装甲飞行击杀图标下方装甲板徽记的颜色，格式 #RRGGBB 或 #RRGGBBAA。默认 #E6AB57，非法值回落默认。保存即热重载。");
            // Must run after Display, Card/Enabled, HeadEnabled and ViewMode are bound. The
            // lambdas it passes assign those entries' Value, which would throw on a still-null
            // field.
            ApplyKillViewSwitches(viewConfig);
            // Bound after the kill-view resolution. It has no part in that step; the startup
            // [HITSOUND] log reads it later.
            EnemyBarFocusOutlineEnabled=Config.Bind("EnemyBar","FocusOutlineEnabled",true,"为聚焦敌人血条绘制描边：准星落在敌人背部朝外的半球时为橙色，落在弱点部位时为红色，两者同时成立时为棱彩。默认 true；关闭后不新增任何绘制。保存即热重载。");

            // Runs after every Bind, so the gate is seeded with the file as it stands once binding
            // is done. That state is then not treated as an external edit on the first poll.
            InitializeConfigHotReload();
            // IL2CPP only knows about managed MonoBehaviour subclasses once ClassInjector has
            // registered them. Registration must therefore come before the AddComponent calls
            // below.
            RegisterComponent<KillHud>(Log); RegisterComponent<CorpseVisualLease>(Log); RegisterComponent<HitMarkerHud>(Log);
            // Reports all three registrations on one line, so a single log line shows whether
            // injection worked for every component.
            Log.LogInfo($"[INJECT] class-injection summary: KillHud={ClassInjector.IsTypeRegisteredInIl2Cpp(typeof(KillHud))};CorpseVisualLease={ClassInjector.IsTypeRegisteredInIl2Cpp(typeof(CorpseVisualLease))};HitMarkerHud={ClassInjector.IsTypeRegisteredInIl2Cpp(typeof(HitMarkerHud))};assembly={typeof(Plugin).Assembly.GetName().Name};note=il2cpp-assembly-error-is-benign");
            EnemyNames.Initialize();
            // BasePlugin.AddComponent attaches the component to the plugin's own GameObject. The
            // returned instance is published through each type's static Instance for other code to
            // use.
            KillHud.Instance=AddComponent<KillHud>();
            HitMarkerHud.Instance=AddComponent<HitMarkerHud>();
            Harmony harmony=new Harmony("SelroTra.GTFOKillFeed");
            // Applies every attribute-declared patch in this assembly. HitMarkerHud then adds its
            // own patches on the same Harmony instance, so all of them share one id.
            harmony.PatchAll(typeof(Plugin).Assembly);
            HitMarkerHud.ApplyPatches(harmony,Log);
            // Clears tracking state and tags the reason, the same way Unload tags its reset with
            // "plugin-unload".
            KillTracker.Reset("plugin-load");
            EnemyBar.Reset();
            Log.LogInfo($"KillFeed 1.2.36 loaded; local kills only; lethal weakspot is read from eLimbDamageType.Weakspot; damage-number audio=off, opacity={DamageNumberOpacity.Value:0.##}; shotgun damage numbers={ShowShotgunDamageNumbers.Value}, pellet merge={MergeShotgunPellets.Value}; weakspot number colour={DamageNumberWeakspotColor.Value}; focused-enemy health bar={EnemyBarEnabled.Value} (name={EnemyBarShowName.Value}, numbers={EnemyBarShowNumbers.Value}, anchor={EnemyBarAnchor.Value}, opacity={EnemyBarOpacity.Value:0.##}); downed teammate mark={TeammateMarkEnabled.Value} (icon={TeammateMarkIcon.Value}, custom={(string.IsNullOrWhiteSpace(TeammateMarkCustomIcon.Value)?"<bundled>":TeammateMarkCustomIcon.Value)}, hideDuringEMP={TeammateMarkHideDuringEmp.Value}); language={Language.Value}; preview={PreviewKey.Value}.");
            // Runs after both patching steps so the receipts reflect every patch that was applied.
            KillTracker.LogPatchReceipts(harmony,Log);
            Log.LogInfo($"[HITSOUND] enabled={HitSoundEnabled.Value}; style={HitSoundStyle.Value} (resolved {HitSoundPolicy.ParseStyle(HitSoundStyle.Value)}); volume={HitSoundVolume.Value:0.##}; muteVanillaIndicator={HitSoundMuteVanillaIndicator.Value}; minInterval={HitSoundMinIntervalSeconds.Value:0.###}s; embedded cues={HitSoundPolicy.ShippedCueCount}; prismaticThreshold={DamageFxPrismaticThreshold.Value:0.##}; tiers={DamageFxTiersEnabled.Value}; focusOutline={EnemyBarFocusOutlineEnabled.Value}");
            // The forced call logs all three damage switches once and records them as the
            // baseline. Later hot reloads then log only the values that differ.
            LogDamageSwitchReceipts(force: true);
            LogSwitchReceipts();
            // Warms up the cue player only when the effective sound settings say at least one cue
            // can play, so a muted setup never touches it at startup.
            if (SoundNow().AnyPlays)CueWavePlayer.Warmup();
        }
        /// <summary>
        /// Each cleanup step has its own try block, so a failure in HitSound.Shutdown cannot skip
        /// the tracker reset. Only the exception type name is logged before base.Unload's result is
        /// returned.
        /// </summary>
        public override bool Unload() {
            try { HitSound.Shutdown(); } catch (Exception e) { Log?.LogWarning("[HITSOUND] shutdown failed: " + e.GetType().Name); }
            try { KillTracker.Reset("plugin-unload"); } catch (Exception e) { Log?.LogWarning("[CORPSE] unload reset failed: " + e.GetType().Name); }
            return base.Unload();
        }
        /// <summary>
        /// Registers T with IL2CPP, then checks the registration instead of assuming it worked. If
        /// the check fails, it logs a warning because any component of that type would not
        /// function.
        /// </summary>
        static void RegisterComponent<T>(ManualLogSource log) where T : MonoBehaviour {
            ClassInjector.RegisterTypeInIl2Cpp<T>();
            bool registered=ClassInjector.IsTypeRegisteredInIl2Cpp(typeof(T));
            log.LogInfo($"[INJECT] type={typeof(T).Name};registered={registered};assembly={typeof(Plugin).Assembly.GetName().Name};anchor=il2cpp-class-injection");
            if(!registered) log.LogWarning($"[INJECT] type={typeof(T).Name} did not register: behaviour attached to it cannot work.");
        }

        // Prints only a switch value that actually changed; forced prints every
        // line once at load.
        void LogDamageSwitchReceipts(bool force) {
            // Sets the source tag: "load" marks the forced baseline pass, "applied" marks a change
            // found after a hot reload.
            string source = force ? "load" : "applied";
            // A null entry counts as on for tiers and prismatic and as off for approach. These are
            // the same values those keys are bound with.
            bool tiers = DamageFxTiersEnabled is null || DamageFxTiersEnabled.Value;
            bool prismatic = DamageFxPrismaticEnabled is null || DamageFxPrismaticEnabled.Value;
            bool approach = DamageNumberApproachEffect is not null && DamageNumberApproachEffect.Value;
            // For example, with tiers logged as true and the file edited to TiersEnabled=false,
            // the values differ and one "source=applied" line is printed. Further reloads with the
            // same value print nothing.
            if (force || tiers != _loggedTiers) Log.LogInfo($"[DAMAGEFX] tiers={tiers};note={(tiers ? "tier ink on body and outline" : "tier ink off: body and outline keep the plain colours")};source={source}");
            if (force || prismatic != _loggedPrismatic) Log.LogInfo($"[DAMAGEFX] prismatic={prismatic};threshold={DamageFxPrismaticThreshold.Value:0.##};note={(prismatic ? "foil look and prismatic flight allowed above the threshold" : "foil off: every number renders as a plain number")};source={source}");
            if (force || approach != _loggedApproach) Log.LogInfo($"[DAMAGEFX] approach={approach};note={(approach ? "numbers fly at the viewer" : "numbers drift up from the hit point (initial trajectory)")};source={source}");
            // The baseline is updated on every call, forced or not, so each change is logged
            // exactly once.
            _loggedTiers = tiers; _loggedPrismatic = prismatic; _loggedApproach = approach;
        }

        // Presence of the cfg decides whether the legacy contract applies.
        // The scan only reads the file: no bindings, no saves, no deletions.
        SoundConfigPlan ScanSoundConfig() {
            string? text=null;
            bool present=false;
            try {
                // Config.ConfigFilePath is used for both the existence check and the read, so the
                // scan looks at the same file BepInEx binds from.
                present=new FileInfo(Config.ConfigFilePath).Exists;
                if(present) text=File.ReadAllText(Config.ConfigFilePath);
            } catch(Exception e) {
                Log?.LogWarning("[CONFIG] sound config scan failed ("+e.GetType().Name+"); treating as legacy so the previous behaviour and volumes are kept");
                // Any I/O exception during the scan returns the unreadable-file plan instead of a
                // partial result.
                return SoundConfigPlan.FromUnreadableFile();
            }
            return SoundConfigPlan.FromText(text,present);
        }

        /// <summary>
        /// Falls back in three steps: the bound entries once SoundBinding exists; before that, the
        /// plan's defaults once the scan has run; otherwise a fixed set of arguments passed to
        /// SoundSettings.Resolve.
        /// </summary>
        internal static SoundSettings SoundNow() {
            if (SoundBinding != null) return SoundBinding.Current();
            if (SoundConfig != null) return SoundConfig.Defaults();
            return SoundSettings.Resolve(true, false, false, 0.4f, 0.4f, 0.8f, 0.8f);
        }
        // MarkerChannel is the hit marker's single composition rule (parent
        // HitMarker/Enabled with per-kind switches).
        internal static bool MarkerChannel(HitMarkerKind kind) {
            // A null parent entry counts as enabled, matching the parent's bind default.
            bool parent=HitMarkerEnabled is null || HitMarkerEnabled.Value;
            // Only HitMarkerKind.Kill reads KillEnabled. Every other kind reads HitEnabled, so
            // turning hits off leaves the kill channel controlled by its own switch.
            bool child=kind==HitMarkerKind.Kill
                ?(HitMarkerKillEnabled is null || HitMarkerKillEnabled.Value)
                :(HitMarkerHitEnabled is null || HitMarkerHitEnabled.Value);
            // How parent and child combine is left entirely to HitMarkerPolicy.ChannelEnabled, so
            // this is the one place that joins the three entries.
            return HitMarkerPolicy.ChannelEnabled(parent,child);
        }
        void LogSwitchReceipts() {
            // The migration description is printed only when a scan plan exists. The effective
            // settings line below is printed in every case.
            if (SoundConfig!=null) Log?.LogInfo("[HITSOUND] config migration: "+SoundConfig.Describe());
            Log?.LogInfo("[HITSOUND] effective: "+SoundNow().Describe());
            // Normal stands in for every hit kind, since every kind except Kill reads the same
            // child switch in MarkerChannel.
            Log?.LogInfo($"[HITMARKER] hit={MarkerChannel(HitMarkerKind.Normal)};kill={MarkerChannel(HitMarkerKind.Kill)}");
            Log?.LogInfo("[CORPSE] switches: "+CorpseFeedback.Current().Describe());
        }

        /// <summary>
        /// Called with a fresh raw read both at load and after each hot reload. The resolved
        /// switches therefore always follow the file as it is now, never the previous in-memory
        /// values.
        /// </summary>
        void ApplyKillViewSwitches(KillViewConfigFile viewConfig){
            KillViewSwitches resolved=KillViewPolicy.ResolveSwitches(viewConfig);
            // Writes head, card and mode through setter lambdas, so KillViewConfigApply never
            // touches the ConfigEntry fields directly.
            KillViewConfigApply.Apply(resolved,v=>KillIconHeadEnabled.Value=v,v=>KillCardEnabled.Value=v,v=>KillIconViewMode.Value=v);
            // Logs the resolved values read back from the entries, together with the legacy
            // Display value parsed from the raw snapshot, so migration decisions can be checked
            // against the file.
            Log.LogInfo($"[KILLVIEW] head={KillIconHeadEnabled.Value};card={KillCardEnabled.Value};mode={resolved.Mode};modeToken={resolved.ModeToken};headSource={resolved.HeadOrigin};cardSource={resolved.CardOrigin};legacyKey={resolved.LegacyKeyPresent};legacyDisplay={KillViewPolicy.ParseLegacyDisplay(viewConfig.Raw("KillIcon","Display"))};note=legacy-display-migration");
        }

        void InitializeConfigHotReload() {
            // If the file does not exist, the gate is left unseeded. Exceptions here use the same
            // four-warning budget as polling.
            try { FileInfo f = new FileInfo(Config.ConfigFilePath); if (f.Exists) _configReloadGate.Seed(f.LastWriteTimeUtc, f.Length); }
            catch (Exception e) { if (_configReloadWarnings++ < 4) Log.LogWarning("[CONFIG] hot-reload initialization failed: " + e.Message); }
        }
        /// <summary>
        /// A static entry point, so callers need no plugin reference. Before Load sets Instance,
        /// this does nothing.
        /// </summary>
        internal static void TickConfigHotReload(float now) { Instance?.PollConfigHotReload(now); }
        void PollConfigHotReload(float now) {
            // A non-finite time is ignored. Otherwise the next check is set 0.25 s ahead: with
            // now=10.0 the next allowed check is 10.25, and a call at 10.1 returns immediately.
            if (!KillPolicy.IsFinite(now) || now < _configCheckAt) return; _configCheckAt = now + 0.25f;
            string path = Config.ConfigFilePath;
            try {
                // A missing file leaves the loaded entries and the gate untouched until the file
                // reappears.
                FileInfo f = new FileInfo(path); if (!f.Exists) return;
                DateTime time = f.LastWriteTimeUtc; long length = f.Length;
                // The gate compares this write time and length with what it has recorded and
                // decides whether to reload now.
                if (!_configReloadGate.ShouldReload(time, length, now)) return;
                // Setting a ConfigEntry value with SaveOnConfigSet on writes the cfg back to disk.
                // Turning it off stops Reload and the kill-view setters from rewriting the file,
                // which would give it a new timestamp that looks like another edit.
                bool oldSave = Config.SaveOnConfigSet;
                // Reload re-reads every bound entry from disk. The kill-view switches are then
                // resolved again from a new raw read, not from the reloaded entries.
                try { Config.SaveOnConfigSet = false; Config.Reload(); ApplyKillViewSwitches(KillViewConfigFile.Read(path));
                    FileInfo after = new FileInfo(path);
                    // If the file was written again while the reload ran, the method returns
                    // without MarkApplied. The newer state is then judged by the gate on a later
                    // poll.
                    if (!after.Exists || after.LastWriteTimeUtc != time || after.Length != length) return;
                    // Records the exact time and length that were applied, so the same file state
                    // does not trigger another reload.
                    _configReloadGate.MarkApplied(time, length); Log.LogInfo("[CONFIG] reloaded SelroTra.GTFOKillFeed.cfg from disk.");
                    // Logs only changed switch values; unchanged reloads stay quiet.
                    LogDamageSwitchReceipts(force: false);
                } finally { Config.SaveOnConfigSet = oldSave; }
            } catch (Exception e) { _configReloadGate.MarkFailed(now); if (_configReloadWarnings++ < 4) Log.LogWarning("[CONFIG] hot reload failed: " + e.Message); }
        }
    }
}
