/*
 * Checks procedural environment placement for trees, leaves, grass and bushes. It also checks the
 * VFX projection handlers, which store instance positions in textures and play the chunk nearest
 * the player. The helpers read back what a handler produced. Graphs finds its VisualEffect
 * components. Texture and Pixel read one texel of a texture as a Vector3. Chunks parses the chunk
 * JSON the handler wrote. Span and Shown reduce chunks and enabled graphs to (start index, count)
 * pairs, so expected and actual sets compare directly. Ad hoc handlers come from GameScene
 * helpers, and game time is advanced with TestScene.Hold or HoldUntil.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Example;
using UnityEngine;
using UnityEngine.VFX;
using UtilityClasses;
using Xunit;

public class EnvironmentTests
{
    private static VisualEffect[] Graphs(Component handler) => handler.GetComponentsInChildren<VisualEffect>();

    /// <summary>
    /// Index 0 selects the positions texture and index 1 the normals texture used below.
    /// </summary>
    private static Texture2D Texture(VisualEffect graph, int index = 0) => (Texture2D)graph.GetTexture(GameScene.TextureNames[index]);

    private static Vector3 Pixel(Texture2D texture, int x)
    {
        // Only row 0 is read. Instances that wrap onto later rows must be read with GetPixel
        // directly, as the wide-texture case does.
        var color = texture.GetPixel(x, 0);
        return new Vector3(color.r, color.g, color.b);
    }

    private static VFXProjectionChunk[] Chunks(string folder, string handler)
        => JsonUtility.FromJson<ArrayContainer<VFXProjectionChunk>>(File.ReadAllText(Path.Combine(folder, handler + ".json"))).array;

    private static (int, int) Span(VFXProjectionChunk[] chunks, float x, float z)
    {
        // Single throws unless exactly one chunk has that centre, so a missing or duplicated chunk
        // fails the test.
        var chunk = chunks.Single(chunk => chunk.Center == new Vector3(x, 0f, z));
        return (chunk.StartProjectionIndex, chunk.InstancesCount);
    }

    /// <summary>Start Index and Count of each graph played so far.</summary>
    private static (int, int)[] Shown(Component handler)
        => Graphs(handler).Where(graph => graph.enabled).Select(graph => (graph.GetInt("Start Index"), graph.GetInt("Count"))).ToArray();

    /// <summary>Runs game time until the condition holds: the waits before a projection starts land in the background.</summary>
    private static void HoldUntil(System.Func<bool> condition)
    {
        // Polls in 0.05-second steps at most 100 times, covering up to five seconds of game time.
        // The final assert turns a timeout into a failure.
        for (int i = 0; i < 100 && !condition(); i++)
        {
            TestScene.Hold(0.05f);
        }

        Assert.True(condition());
    }

    [Fact]
    public void TreesArePlacedOnAJitteredGrid()
    {
        var trees = TestScene.Load().Trees;

        // 36 trees form a 6 by 6 grid.
        Assert.Equal(36, trees.childCount);
        for (int i = 0; i < trees.childCount; i++)
        {
            // Tree i belongs to column i % 6 and row i / 6 of a grid spaced 5 apart from -12.5.
            // For example, i = 7 expects (-7.5, 0, -7.5).
            var offset = trees.GetChild(i).position - new Vector3(-12.5f + 5f * (i % 6), 0f, -12.5f + 5f * (i / 6));
            Assert.InRange(Mathf.Max(Mathf.Abs(offset.x), Mathf.Abs(offset.z)), 0f, 1f);
            // The jitter is at most 1 on each axis and never below about 0.25 in length, so no
            // tree sits exactly on its grid point.
            Assert.InRange(offset.magnitude, 0.249f, 1.5f);
        }
    }

    [Fact]
    public void TreeLeavesComeFromTheLeavesMeshesAndTreesShowOnlyNearThePlayer()
    {
        var scene = TestScene.Load();
        var graph = scene.TreeLeavesGraph;

        // The first leaf: the first leaves triangle's centre (apex, +x, +z) over the first tree, and its normals' mean.
        Assert.True(graph.isPlaying);
        // Four leaves per tree gives 144 instances.
        Assert.Equal(36 * 4, graph.GetInt("Count"));
        Assert.True((Pixel(Texture(graph), 0) - (scene.Trees.GetChild(0).position + GameScene.LeavesOffset + Vector3.one / 6f)).magnitude < 1E-05f);
        Assert.True((Pixel(Texture(graph, 1), 0) - Vector3.one / 3f).magnitude < 1E-05f);

        void AssertTreesShownNearThePlayer()
        {
            TestScene.Hold(0.3f);
            var trees = Enumerable.Range(0, scene.Trees.childCount).Select(scene.Trees.GetChild).ToArray();
            // A tree is active exactly when it lies within TreeRenderDistance of the player. The
            // 5-to-20 range rules out everything shown or nothing shown.
            Assert.All(trees, tree => Assert.Equal(Vector3.Distance(tree.position, scene.Player.transform.position) <= GameScene.TreeRenderDistance, tree.gameObject.activeSelf));
            Assert.InRange(trees.Count(tree => tree.gameObject.activeSelf), 5, 20);
        }

        AssertTreesShownNearThePlayer();
        // Two seconds of the right arrow moves the player, and visibility is checked again at the
        // new spot.
        TestScene.Hold(2f, KeyCode.RightArrow);
        AssertTreesShownNearThePlayer();
    }

    [Fact]
    public void GrassBladesGrowWhereTheGrassLayerDominatesInChunks()
    {
        var scene = TestScene.Load();
        var graph = Graphs(scene.GrassProjection)[0];
        var chunks = Chunks(Application.dataPath, "GrassProjection");

        Assert.Equal(9, chunks.Length);
        // Global Count must equal the sum of instances over all nine chunks.
        Assert.Equal(chunks.Sum(chunk => chunk.InstancesCount), graph.GetInt("Global Count"));
        foreach (var chunk in chunks)
        {
            Assert.NotEqual(0, chunk.InstancesCount);
            for (int i = chunk.StartProjectionIndex; i < chunk.StartProjectionIndex + chunk.InstancesCount; i++)
            {
                var blade = Pixel(Texture(graph), i);
                // Each blade lies within 5 of its chunk centre, at height 0. No blade falls in the
                // dirt-path band 2.5 < x < 7.5.
                Assert.InRange(blade.x, chunk.Center.x - 5f, chunk.Center.x + 5f);
                Assert.InRange(blade.z, chunk.Center.z - 5f, chunk.Center.z + 5f);
                Assert.Equal(0f, blade.y);
                Assert.False(blade.x > 2.5f && blade.x < 7.5f, $"blade {blade} on the dirt path");
            }
        }
    }

    [Fact]
    public void LeavesChunksComeFromTheGroveTreesLeavesMeshAsTheBakedSetHolds()
    {
        TestScene.Reset();
        // The baking variant writes the leaves chunks. One frame is run so the handler has
        // produced its graph before it is read.
        var scene = GameScene.LoadBakingLeaves();
        EngineHost.RunFrame();
        var graph = Graphs(scene.LeavesProjection)[0];
        var chunks = Chunks(Application.dataPath, "LeavesProjection");

        // Six grove trees of four leaves, each tree within one chunk; the one at (2, 3) in the middle chunk.
        Assert.Equal(new[] { 0, 4, 4, 0, 4, 4, 4, 0, 4 }, chunks.Select(chunk => chunk.InstancesCount));
        var (start, _) = Span(chunks, 0f, 0f);
        Assert.Equal(new Vector3(2.15625f, 2.15625f, 3.15625f), Pixel(Texture(graph), start));
        Assert.True((Pixel(Texture(graph, 1), start) - Vector3.one / 3f).magnitude < 1E-05f);

        var baked = Directory.GetFiles(GameScene.BakedFolder);
        Assert.Equal(4, baked.Length);
        // The four baked files must match byte for byte the same-named files written under
        // Application.dataPath.
        Assert.All(baked, file => Assert.Equal(File.ReadAllBytes(file), File.ReadAllBytes(Path.Combine(Application.dataPath, Path.GetFileName(file)))));
    }

    [Fact]
    public void TheChunkClosestToThePlayerPlaysOnTheGraphsInTurn()
    {
        var scene = TestScene.Load();
        var grass = Chunks(Application.dataPath, "GrassProjection");
        // Grass chunks are read from the data path, but leaves chunks from the baked folder.
        var leaves = Chunks(GameScene.BakedFolder, "LeavesProjection");

        // From the first chunk in the queue, the first closer one checked plays, then the player's own.
        HoldUntil(() => Shown(scene.GrassProjection).Length == 2 && Shown(scene.LeavesProjection).Length == 2);
        Assert.Equal(new[] { Span(grass, 0f, -10f), Span(grass, 0f, 0f) }, Shown(scene.GrassProjection));
        Assert.Equal(new[] { Span(leaves, 0f, -10f), Span(leaves, 0f, 0f) }, Shown(scene.LeavesProjection));

        TestScene.Hold(2f, KeyCode.RightArrow);
        TestScene.Hold(0.3f);
        // After moving right, the first graph switches to the chunk at (10, 0), while the second
        // keeps the player's start chunk at (0, 0).
        Assert.Equal(new[] { Span(grass, 10f, 0f), Span(grass, 0f, 0f) }, Shown(scene.GrassProjection));
        Assert.Equal(new[] { Span(leaves, 10f, 0f), Span(leaves, 0f, 0f) }, Shown(scene.LeavesProjection));
    }

    [Fact]
    public void BushesArePlacedAtSpotsNearThePlayerAndReleasedWhenFar()
    {
        var scene = TestScene.Load();
        // Positions are ordered by z so the two bush spots always compare in the same order.
        Vector3[] Placed() => scene.Bushes.Where(bush => bush.activeSelf).Select(bush => bush.transform.position).OrderBy(position => position.z).ToArray();

        HoldUntil(() => Placed().Length == 2);
        Assert.Equal(new[] { new Vector3(0f, 0f, -4f), new Vector3(0f, 0f, 4f) }, Placed());

        TestScene.Hold(2f, KeyCode.RightArrow);
        TestScene.Hold(0.3f);
        // The spots move from x 0 to x 8 with the player. The empty error log shows that releasing
        // and placing bushes reported nothing.
        Assert.Equal(new[] { new Vector3(8f, 0f, -4f), new Vector3(8f, 0f, 4f) }, Placed());
        Assert.Empty(TestScene.Errors);
    }

    [Fact]
    public void GrassGrowsWhereItsLayerOutweighsEachOtherLayer()
    {
        TestScene.Load();
        // Blades at x -1, 0 and 1 read texels 1, 2 and 3: grass (layer 1) the heaviest though under half, then outweighed.
        // The blade on the far edge, x 2, reads the last texel, 3.
        var terrain = GameScene.BuildTerrain("Meadow", new Vector3(4f, 0f, 4f), GameScene.Alphamap(4, 4, (x, y) => x == 2 ? new[] { 0.55f, 0.45f, 0f } : new[] { 0.3f, 0.4f, 0.3f }));
        var handler = GameScene.ProjectionHandler("Meadow", 1);
        GameScene.GrassChunks(handler, terrain, 1, new Vector2(-1.5f, 0f), new Vector2(1.5f, 0f), new Vector2(10f, 10f), Vector2.one, Vector2.zero);
        TestScene.Hold(0.1f);

        var graph = Graphs(handler)[0];
        Assert.Equal(3, graph.GetInt("Global Count"));
        // The blade at x 0 reads texel 2, where layer 0 at 0.55 outweighs grass at 0.45. So only
        // the blades at -1, 1 and 2 survive, in that order.
        Assert.Equal(new[] { new Vector3(-1f, 0f, 0f), new Vector3(1f, 0f, 0f), new Vector3(2f, 0f, 0f) }, Enumerable.Range(0, 3).Select(i => Pixel(Texture(graph), i)));
    }

    [Fact]
    public void ATreeOnAChunkBorderGivesEachLeafToTheChunkItLiesIn()
    {
        var scene = TestScene.Load();
        var tree = Object.Instantiate(scene.Grove[0].gameObject).transform;
        // At x 5 the copied tree straddles the border between the chunks centred at x 0 and x 10.
        tree.position = new Vector3(5f, 0f, 0f);
        var handler = GameScene.ProjectionHandler("Border", 2);
        GameScene.LeavesChunks(handler, new[] { tree }, Vector2.zero, new Vector2(10f, 0f), new Vector2(10f, 10f));
        TestScene.Hold(0.1f);

        // Each chunk gets two leaves: the first chunk starts at 0 and the second at 2.
        Assert.Equal(new[] { (0, 2), (2, 2) }, Chunks(Application.dataPath, "Border").Select(chunk => (chunk.StartProjectionIndex, chunk.InstancesCount)));
        var leaves = Enumerable.Range(0, 4).Select(i => Pixel(Texture(Graphs(handler)[0]), i).x).ToArray();
        Assert.All(leaves.Take(2), x => Assert.InRange(x, 4.5f, 4.99f));
        // The leaves left of the border lie just under 5 and the rest just over it.
        Assert.All(leaves.Skip(2), x => Assert.InRange(x, 5.01f, 5.5f));
    }

    [Fact]
    public void InstancesPastTheTextureSizeLimitGoOnInTheNextRow()
    {
        TestScene.Load();
        var handler = GameScene.ProjectionHandler("Wide", 1);
        // 16386 instances are placed with each x equal to its index, so a texel's red channel
        // gives its index.
        handler.SampleChunk(Vector3.zero, Enumerable.Range(0, 16386).Select(i => new Vector3(i, 0f, 1f)).ToList());
        EngineHost.Invoke(handler.StartProjection);

        var graph = Graphs(handler)[0];
        var texture = Texture(graph);
        // The width is capped at 16384, so the 16386 instances need two rows and a Global Depth of
        // 2.
        Assert.Equal((16384, 2, 2), (texture.width, texture.height, graph.GetInt("Global Depth")));
        Assert.Equal(16383f, texture.GetPixel(16383, 0).r);
        // Instance 16385 wraps to row 1, column 16385 - 16384 = 1.
        Assert.Equal(16385f, texture.GetPixel(1, 1).r);
    }

    [Fact]
    public void TheRenderedChunkGivesWayToTheFirstCloserChunkChecked()
    {
        var scene = TestScene.Load();
        var handler = GameScene.ProjectionHandler("Closest", 1);
        foreach (float x in new[] { 30f, 20f, 2f, -3f })
        {
            // Each chunk holds one instance, so the chunks at x 30, 20, 2 and -3 start at indices
            // 0, 1, 2 and 3.
            handler.SampleChunk(new Vector3(x, 0f, 0f), new List<Vector3> { Vector3.zero });
        }

        EngineHost.Invoke(handler.StartProjection);

        // The first chunk is the rendered one; 20 is closer and plays at once, then 2; -3 is no closer than 2.
        HoldUntil(() => Shown(handler).Length == 2);
        Assert.Equal(new[] { (1, 1), (2, 1) }, Shown(handler));

        scene.Player.transform.position = new Vector3(-2f, 0f, 0f);
        TestScene.Hold(0.3f);
        // From x -2 the chunk at -3 is 1 away and the chunk at 2 is 4 away. So the first graph
        // switches to index 3, while the second keeps chunk 2.
        Assert.Equal(new[] { (3, 1), (2, 1) }, Shown(handler));
    }

    [Fact]
    public void AWrittenChunksJSONReadsBackInReadMode()
    {
        var scene = TestScene.Load();
        var written = Graphs(scene.GrassProjection)[0];
        var reader = GameScene.ProjectionHandler("GrassReader", 1);
        string file = Path.Combine(Application.dataPath, "GrassProjection");
        // A fresh reader handler is given the writer's chunk JSON, field JSON and raw position
        // bytes.
        GameScene.ReadBaked(reader, File.ReadAllText(file + ".json"), File.ReadAllText(file + ".fields.json"), File.ReadAllBytes(file + ".Positions Texture.bytes"));
        EngineHost.Invoke(reader.ReadAndStartProjection);
        HoldUntil(() => Shown(scene.GrassProjection).Length == 2 && Shown(reader).Length == 2);

        Assert.Equal(Texture(written).GetRawTextureData(), Texture(Graphs(reader)[0]).GetRawTextureData());
        // The reader must rebuild identical texture bytes and play the same chunks as the handler
        // that wrote them.
        Assert.Equal(Shown(scene.GrassProjection), Shown(reader));
    }
}
