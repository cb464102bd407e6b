using RoR2;
using RoR2.UI;
using Xunit;

// Loads the plug-in once, as the loader does, with the multiplier at 0.5.
public class PluginFixture
{
    public PluginFixture()
    {
        string folder = AppContext.BaseDirectory + "BepInEx/config/";
        Directory.CreateDirectory(folder);
        File.WriteAllText(folder + "com.SyraNia.ArtificerGuillotine.cfg", "[General Settings]\nOld Guillotine Linear Scaling Multiplier = 0.5");
        new SyraNia.ArtificerGuillotine().Awake();
    }
}

public class ArtificerGuillotineTests : IClassFixture<PluginFixture>
{
    /// <summary>
    /// With one item the game's fraction is 1 - 1/1.13 ≈ 0.115, which the 0.5 multiplier halves to
    /// ≈ 0.058, so the threshold is ≈ 0.358.
    /// </summary>
    const float Raised = 0.3f + 0.5f * 0.13f / 1.13f; // one Old Guillotine

    static CharacterBody Attacker(bool hasMaster, int guillotines)
    {
        var master = hasMaster ? new CharacterMaster() : null;
        master?.inventory.GiveItem(RoR2Content.Items.ExecuteLowHealthElite, guillotines);
        return new CharacterBody { master = master };
    }

    [Theory]
    [InlineData(true, 1, Raised)]
    [InlineData(true, 0, 0.3f)]
    [InlineData(false, 0, 0.3f)]
    [InlineData(false, -1, 0.3f)]
    public void FrozenVictimIsExecutedUnderThreshold(bool hasMaster, int guillotines, float threshold)
    {
        foreach (float margin in new[] { -0.001f, 0.001f })
        {
            var victim = new HealthComponent { isInFrozenState = true };
            // A guillotine count of -1 means no attacker at all.
            victim.TakeDamage(new DamageInfo { attacker = guillotines < 0 ? null : Attacker(hasMaster, guillotines), damage = 1 - threshold - margin });
            // Health starts at 1, so margin -0.001 leaves it just under the threshold, which must
            // execute, and +0.001 leaves it just over, which must not.
            Assert.Equal(margin < 0, victim.health == 0);
        }
    }

    [Theory]
    [InlineData(true, true, Raised)]
    [InlineData(false, true, 0f)]
    [InlineData(true, false, 0.3f)]
    public void ExecuteMarkerFollowsViewer(bool frozen, bool hasViewer, float marker)
    {
        var healthBar = new HealthBar { source = new HealthComponent { isInFrozenState = frozen }, viewerBody = hasViewer ? Attacker(true, 1) : null };
        healthBar.Update();
        // The comparison is to 5 decimal places because the thresholds are float arithmetic.
        Assert.Equal(marker, healthBar.executeMarker, 5);
    }
}
