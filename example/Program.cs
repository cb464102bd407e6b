// The host: loads the plug-in as the loader does, then plays the game once.
using RoR2;

new SyraNia.ArtificerGuillotine().Awake();
var attacker = new CharacterBody { master = new() };
attacker.master.inventory.GiveItem(RoR2Content.Items.ExecuteLowHealthElite);
var victim = new HealthComponent { isInFrozenState = true };
victim.TakeDamage(new DamageInfo { attacker = attacker, damage = 0.65f });
Console.WriteLine("Frozen victim hit down to 0.35: " + (victim.health == 0 ? "executed" : "survives"));
var healthBar = new RoR2.UI.HealthBar { source = victim, viewerBody = attacker };
healthBar.Update();
Console.WriteLine("Execute marker: " + healthBar.executeMarker);
