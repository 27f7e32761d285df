using System;
using System.IO;
using System.Linq;
using System.Text;
using JalreTia;
using JalreTia.Example;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Each test builds the start's scene on a fresh data folder, with a file:// catalog folder standing
/// for the server: version, catalog, and images/1.png to 4.png.
/// </summary>
public class AppTests : IDisposable {
    /// <summary>
    /// A unique folder per test, deleted with all it holds in Dispose.
    /// </summary>
    private readonly string root = Directory.CreateTempSubdirectory("jalretia").FullName;
    private readonly string data;
    private readonly string server;
    private AppScene scene;

    public AppTests() {
        data = Directory.CreateDirectory(Path.Combine(root, "data")).FullName;
        // Creating server/images makes both folders; Parent gives the server folder itself.
        server = Directory.CreateDirectory(Path.Combine(root, "server", "images")).Parent.FullName;
        for (int n = 1; n <= 4; n++) {
            // Each image holds the text "picture n", so a see command on a server image matches
            // only that target's stored bytes.
            File.WriteAllBytes(ServerImage(n + ".png"), Picture(n));
        }
        // A new data folder per test makes PlayerPrefs reload from it, so stored preferences start
        // empty; the other statics would otherwise carry over from the last test.
        Application.persistentDataPath = data;
        Application.internetReachability = NetworkReachability.ReachableViaLocalAreaNetwork;
        Application.platform = RuntimePlatform.LinuxPlayer;
        Application.isQuitting = false;
        Publish("1", Target(1), Target(2));
    }

    public void Dispose() {
        // Teardown comes before deleting the root so every behaviour's OnDestroy still sees its
        // files.
        SceneRunner.Teardown();
        Directory.Delete(root, true);
    }

    private static byte[] Picture(int n) {
        return Encoding.UTF8.GetBytes("picture " + n);
    }

    private string ServerImage(string name) {
        return Path.Combine(server, "images", name);
    }

    /// <summary>
    /// Target(3, image: "missing.png") gives
    /// {"targetId":3,"timestamp":"t1","imageUrl":"images/missing.png","videoUrl":"video3"}; time
    /// lets a test mark a target as changed.
    /// </summary>
    private static string Target(int id, string image = null, string video = null, string time = "t1") {
        return "{\"targetId\":" + id + ",\"timestamp\":\"" + time + "\",\"imageUrl\":\"images/" + (image ?? id + ".png")
            + "\",\"videoUrl\":\"" + (video ?? "video" + id) + "\"}";
    }

    private void Publish(string version, params string[] targets) {
        File.WriteAllText(Path.Combine(server, "version"), "{\"code\":0,\"message\":\"ok\",\"version\":\"" + version + "\"}");
        File.WriteAllText(Path.Combine(server, "catalog"), "{\"code\":0,\"message\":\"ok\",\"targets\":[" + string.Join(",", targets) + "]}");
    }

    /// <summary>
    /// Tearing down first empties SceneRunner, so a second Start in one test acts like a restart
    /// over the same data folder.
    /// </summary>
    private void Start(string picture = null) {
        SceneRunner.Teardown();
        scene = new AppScene("file://" + server, picture);
        SceneRunner.Frame();
    }

    private void Do(string command) {
        // Fails the test on a command Run does not know, such as see with a missing file.
        Assert.True(scene.Run(command));
        SceneRunner.Frame();
    }

    /// <summary>
    /// Console.Out is restored in finally, so a failing action does not keep swallowing output.
    /// </summary>
    private static string Output(Action action) {
        TextWriter console = Console.Out;
        StringWriter output = new StringWriter();
        Console.SetOut(output);
        try {
            action();
        } finally {
            Console.SetOut(console);
        }
        return output.ToString();
    }

    private string HelpText { get { return scene.helpbar.textbox.text; } }

    private bool HelpBool(string name) {
        return scene.helpbarAnimator.GetBool(name);
    }

    private bool MenuActivated { get { return scene.menuAnimator.GetBool("isMenuActivated"); } }

    /// <summary>
    /// Cast throws if any loaded behaviour is not an ImageVideoTarget; ids are sorted so the order
    /// of loading does not matter.
    /// </summary>
    private int[] LoadedIds {
        get { return scene.tracker.LoadedTargetBehaviours.Cast<ImageVideoTarget>().Select(t => t.id).OrderBy(id => id).ToArray(); }
    }

    private ImageVideoTarget Loaded(int id) {
        return scene.tracker.LoadedTargetBehaviours.Cast<ImageVideoTarget>().Single(t => t.id == id);
    }

    [Fact]
    public void CachedPicturesLoadAtStartWithoutTheServer() {
        // The first Start fills the data folder; with the server gone and no network, the second
        // must load targets 1 and 2 from it alone.
        Start();
        Directory.Delete(server, true);
        Application.internetReachability = NetworkReachability.NotReachable;
        Start();
        Assert.Equal(new[] { 1, 2 }, LoadedIds);
    }

    [Fact]
    public void UpdateDownloadsThePicturesAndStoresTheVersion() {
        Start();
        // Images are stored under data/image by target id, with no extension.
        Assert.Equal(Picture(2), File.ReadAllBytes(Path.Combine(data, "image", "2")));
        Assert.Equal("请对准图片", HelpText);
        // The same version asks for no catalog.
        File.Delete(Path.Combine(server, "catalog"));
        scene.manager.UpdateAll();
        Assert.Equal("请对准图片", HelpText);
        Publish("2");
        File.Delete(Path.Combine(server, "catalog"));
        scene.manager.UpdateAll();
        Assert.Equal("图片目录更新失败", HelpText);
    }

    [Fact]
    public void ChangedCatalogDropsReloadsAndDownloadsAgain() {
        Publish("1", Target(1), Target(2), Target(3));
        Start();
        // Target 1 keeps its image URL but its server image now holds picture 4; the stored image
        // must stay picture 1, while target 2's new URL brings picture 4 and target 3's file goes.
        File.WriteAllBytes(ServerImage("1.png"), Picture(4));
        Publish("2", Target(1, video: "video1b", time: "t2"), Target(2, image: "4.png", time: "t2"));
        scene.manager.UpdateAll();
        Assert.Equal(new[] { 1, 2 }, LoadedIds);
        Assert.False(File.Exists(Path.Combine(data, "image", "3")));
        Assert.Equal("video1b", Loaded(1).videoUrl);
        Assert.Equal(Picture(1), File.ReadAllBytes(Path.Combine(data, "image", "1")));
        Assert.Equal(Picture(4), File.ReadAllBytes(Path.Combine(data, "image", "2")));
    }

    [Fact]
    public void FailedDownloadKeepsTheVersionSoTheNextCheckRetries() {
        Start();
        // The missing image leaves target 3 out; after an offline restart and a fix on the server,
        // the update under wifi loads it although version 2 is unchanged.
        Publish("2", Target(1), Target(2), Target(3, image: "missing.png"), Target(4));
        scene.manager.UpdateAll();
        Assert.Equal(new[] { 1, 2, 4 }, LoadedIds);
        Application.internetReachability = NetworkReachability.NotReachable;
        Start();
        Assert.Equal(new[] { 1, 2, 4 }, LoadedIds);
        File.Copy(ServerImage("3.png"), ServerImage("missing.png"));
        Do("net wifi");
        Do("update");
        Assert.Equal(new[] { 1, 2, 3, 4 }, LoadedIds);
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void CatalogFileInAnotherFormatOrCutShortIsEmpty(bool cutShort) {
        Start();
        string file = Path.Combine(data, "catalog.dat");
        // Half the stored bytes, or a file written with another header, must both count as an
        // empty catalog; deleting image 1 makes the fresh download observable.
        if (cutShort) {
            byte[] stored = File.ReadAllBytes(file);
            File.WriteAllBytes(file, stored.Take(stored.Length / 2).ToArray());
        } else {
            using (BinaryWriter writer = new BinaryWriter(File.Create(file))) {
                writer.Write("catalog-v0");
                writer.Write("1");
                writer.Write(0);
            }
        }
        File.Delete(Path.Combine(data, "image", "1"));
        Start();
        Assert.Equal(Picture(1), File.ReadAllBytes(Path.Combine(data, "image", "1")));
    }

    [Fact]
    public void NetworkPolicyDecidesWhetherToUpdateAndOpenVideos() {
        Start();
        Publish("2", Target(1), Target(2), Target(3));
        Do("net mobile");
        Do("update");
        Assert.Equal("不使用移动网络", HelpText);
        // On mobile data without the cellular preference the player gets its path but stays
        // closed.
        Do("see " + ServerImage("1.png"));
        Assert.Equal("video1", Loaded(1).player.Path);
        Assert.Equal("closed", Loaded(1).player.State);
        Do("net none");
        Do("update");
        Assert.Equal("无网络", HelpText);
        Assert.Equal(new[] { 1, 2 }, LoadedIds);
        PlayerPrefs.SetString("cellular", "true");
        Do("net mobile");
        Do("update");
        Assert.Equal(new[] { 1, 2, 3 }, LoadedIds);
        // The tracker reports found only when seen changes, so the picture must go away before it
        // can be found again.
        Do("away");
        Do("see " + ServerImage("1.png"));
        Assert.Equal("playing", Loaded(1).player.State);
    }

    [Fact]
    public void RecognisedPictureOpensItsVideoAndLostOneHides() {
        Start();
        Do("see " + ServerImage("1.png"));
        VideoPlayerBehaviour player = Loaded(1).player;
        Assert.Equal("加载视频", HelpText);
        Assert.True(HelpBool("isBlink"));
        Assert.Equal("playing", player.State);
        Assert.Equal("video1", player.Path);
        // The player hangs under the found target and is hidden, not destroyed, when it is lost;
        // the same one returns.
        Assert.Same(Loaded(1).transform, player.transform.parent);
        Assert.True(player.gameObject.activeInHierarchy);
        Do("away");
        Assert.False(player.gameObject.activeInHierarchy);
        Assert.Equal("请对准图片", HelpText);
        Assert.False(HelpBool("isBlink"));
        Do("see " + ServerImage("1.png"));
        Assert.Same(player, Loaded(1).player);
    }

    [Fact]
    public void PoolReclaimsTheOldestPlayer() {
        Publish("1", Target(1), Target(2), Target(3));
        Start();
        Do("see " + ServerImage("1.png"));
        VideoPlayerBehaviour oldest = Loaded(1).player;
        Do("see " + ServerImage("2.png"));
        // With two players, target 3 takes target 1's player, the oldest, and its Path becomes
        // video3.
        Do("see " + ServerImage("3.png"));
        Assert.Null(Loaded(1).player);
        Assert.Same(oldest, Loaded(3).player);
        Assert.NotSame(oldest, Loaded(2).player);
        Assert.Equal("video3", oldest.Path);
    }

    [Fact]
    public void TapTogglesPauseAndPlay() {
        Start();
        Do("see " + ServerImage("1.png"));
        // The tap's raycast hits the only active Collider, the shown player, and each tap flips
        // its state.
        Do("tap");
        Assert.Equal("paused", Loaded(1).player.State);
        Do("tap");
        Assert.Equal("playing", Loaded(1).player.State);
    }

    [Fact]
    public void MenuOpensClosesAndTogglesMobileData() {
        Start();
        RawImage icon = scene.networkIcon;
        Assert.Equal("network_no", icon.texture.name);
        Do("menu");
        Assert.True(HelpBool("isHide"));
        Assert.True(MenuActivated);
        Do("close");
        Assert.False(HelpBool("isHide"));
        Assert.False(MenuActivated);
        // Handheld prints "play movie" only if the guide's file is in the StreamingAssets folder
        // beside the test program.
        Assert.Contains("play movie", Output(() => Do("guide")));
        Do("menu");
        Publish("2", Target(1), Target(2), Target(3));
        // Switching mobile data on closes the menu and updates at once; switching it off leaves
        // the menu open and the update to the next update press.
        Do("network");
        Assert.Equal("true", PlayerPrefs.GetString("cellular"));
        Assert.Equal("network_yes", icon.texture.name);
        Assert.False(MenuActivated);
        Assert.Equal(new[] { 1, 2, 3 }, LoadedIds);
        Do("menu");
        Publish("3", Target(1));
        Do("network");
        Assert.Equal("false", PlayerPrefs.GetString("cellular"));
        Assert.Equal("network_no", icon.texture.name);
        Assert.True(MenuActivated);
        Do("update");
        Assert.False(MenuActivated);
        Assert.Equal(new[] { 1 }, LoadedIds);
    }

    [Fact]
    public void IntroPlaysAtStartUntilTheMenuWasOpened() {
        // Both printed movie messages hold the path, so this holds whether or not the file exists;
        // opening the menu stores firstRun as "false".
        Assert.Contains("intro.mp4", Output(() => Start()));
        Assert.Contains("intro.mp4", Output(() => Start()));
        Do("menu");
        Assert.Equal("false", PlayerPrefs.GetString("firstRun"));
        Assert.DoesNotContain("intro.mp4", Output(() => Start()));
    }

    [Fact]
    public void BackKeyMovesTheTaskBackOnAndroidAndQuitsElsewhere() {
        Start();
        Do("android");
        // Call prints javaName.method(args), and the bool true prints as True.
        Assert.Contains("currentActivity.moveTaskToBack(True)", Output(() => Do("back")));
        Assert.False(Application.isQuitting);
        Application.platform = RuntimePlatform.LinuxPlayer;
        Do("back");
        Assert.True(Application.isQuitting);
    }

    [Fact]
    public void ScenePlacedPictureShowsItsChildrenWhileTracked() {
        // Picture 4 is not in the catalog, so only the scene-placed picture can match it.
        Start(ServerImage("4.png"));
        GameObject content = scene.picture.transform.GetChild(0).gameObject;
        Assert.False(content.activeSelf);
        Do("see " + ServerImage("4.png"));
        Assert.True(content.activeSelf);
        Do("away");
        Assert.False(content.activeSelf);
        Assert.True(scene.picture.gameObject.activeSelf);
    }

    [Fact]
    public void HelpBarStatesSetTheAnimatorBools() {
        Start();
        scene.helpbar.setBlinkText("a");
        Assert.True(HelpBool("isBlink"));
        scene.helpbar.hide();
        Assert.True(HelpBool("isHide"));
        Assert.False(HelpBool("isBlink"));
        scene.helpbar.setStaticText("b");
        Assert.Equal("b", HelpText);
        Assert.False(HelpBool("isHide"));
        scene.helpbar.setBlinkText("c");
        scene.helpbar.showDefault();
        Assert.Equal("请对准图片", HelpText);
        Assert.False(HelpBool("isBlink"));
    }

    [Fact]
    public void TeardownUnbindsEveryLoadedTarget() {
        Start();
        Assert.NotEmpty(scene.tracker.LoadedTargetBehaviours);
        // Teardown's OnDestroy calls must leave the tracker with no loaded target; Dispose then
        // tears down an empty scene.
        SceneRunner.Teardown();
        Assert.Empty(scene.tracker.LoadedTargetBehaviours);
    }
}
