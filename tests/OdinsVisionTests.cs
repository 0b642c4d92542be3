/*
 * Tests drive the plug-in only through Host. Each one deletes the stored config, builds a fresh
 * Host that loads the plug-in, spawns characters and sends key or wait commands, then checks which
 * materials the renderers hold. Dispose unloads the plug-in and destroys characters and the chat
 * object, and it hides TextInput so static state does not carry into the next test. A character
 * counts as tinted when every material, the hidden child's included, is a clone named
 * OdinsVision_PredatorVision_Red.
 */
using System;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using Example;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

// The stand-ins and the plug-in keep static state, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    public class OdinsVisionTests : IDisposable
    {
        private static readonly string ConfigPath = Path.Combine("BepInEx", "config", "de.odinsvision.cymefen.cfg");
        /// <summary>
        /// The clones' _Color is compared to this by value, and their emission to three times it.
        /// </summary>
        private static readonly Color Red = new Color(1f, 0f, 0.06f);
        private Host host;

        public OdinsVisionTests()
        {
            // Deleting the file before loading makes the plug-in write a fresh one with its
            // defaults, which the first test reads before any frame has run.
            if (File.Exists(ConfigPath))
            {
                File.Delete(ConfigPath);
            }

            host = new Host();
        }

        public void Dispose()
        {
            host.Unload();
            Character.GetAllCharacters().ForEach(character => Object.Destroy(character.gameObject));
            // With no chat created, Chat.instance is null; the stub's Destroy ignores null.
            Object.Destroy(Chat.instance?.gameObject);
            TextInput.visible = false;
        }

        private static Material[] Materials(Character character) =>
            character.GetComponentsInChildren<Renderer>(true).SelectMany(renderer => renderer.sharedMaterials).ToArray();

        private static bool IsTinted(Character character) => Materials(character).All(material => material.name == "OdinsVision_PredatorVision_Red");

        [Fact]
        public void ConfigFileGetsTheDefaultKeyAndAStoredKeyIsUsed()
        {
            string[] lines = File.ReadAllLines(ConfigPath);
            // SkipWhile keeps lines only from the section header on, so the key must sit in that
            // section.
            Assert.Contains("ToggleVisionKey = F8", lines.SkipWhile(line => line != "[Predator Vision Controls]"));
            Character boar = host.Spawn("Boar", false);
            host.Run("key F8");
            Assert.True(IsTinted(boar));

            // The old plug-in is unloaded first, which also gives the boar back its originals, so
            // the new Host alone reads the file that now names F9.
            host.Unload();
            File.WriteAllText(ConfigPath, "[Predator Vision Controls]\nToggleVisionKey = F9\n");
            host = new Host();
            host.Run("key F8");
            Assert.False(IsTinted(boar));
            host.Run("key F9");
            Assert.True(IsTinted(boar));
        }

        [Fact]
        public void VisionGivesEachRendererOfLivingCreaturesARedClone()
        {
            // The dead corpse and the player hunter must keep their own materials.
            Character boar = host.Spawn("Boar", false), hunter = host.Spawn("Hunter", true), corpse = host.Spawn("Corpse", false);
            corpse.dead = true;
            Material[] originals = Materials(boar), hunterOwn = Materials(hunter), corpseOwn = Materials(corpse);
            Color ownColor = originals[0].GetColor("_Color");
            host.Run("key F8");

            Material[] clones = Materials(boar);
            // One clone per renderer: the body's and the hidden part's.
            Assert.Equal(2, clones.Distinct().Count());
            Assert.Empty(clones.Intersect(originals));
            Assert.All(clones, clone => Assert.Equal(("OdinsVision_PredatorVision_Red", Red), (clone.name, clone.GetColor("_Color"))));
            // Only the body clone has _EmissionColor; the stub's SetColor ignores properties a
            // material lacks, so the hidden clone stays without it.
            Assert.Equal(Red * 3f, clones[0].GetColor("_EmissionColor"));
            Assert.False(clones[1].HasProperty("_EmissionColor"));
            Assert.Equal(("Boar_skin", ownColor), (originals[0].name, originals[0].GetColor("_Color")));
            Assert.Equal(hunterOwn, Materials(hunter));
            Assert.Equal(corpseOwn, Materials(corpse));
        }

        [Fact]
        public void RescanAfterHalfASecondFollowsSpawnsDeathsAndRemovals()
        {
            Character boar = host.Spawn("Boar", false), deer = host.Spawn("Deer", false);
            Material[] boarOwn = Materials(boar);
            host.Run("key F8");
            Material[] deerClones = Materials(deer);
            Character wolf = host.Spawn("Wolf", false);
            host.Run("die Boar");
            host.Run("remove Deer");

            // Four frames are too few for the rescan to run, so the wolf is untinted and the dead
            // boar keeps its clones. Two more frames pass half a second, and then the wolf is
            // tinted and the boar gets its originals back.
            host.Run("wait 0.4");
            Assert.False(IsTinted(wolf));
            Assert.True(IsTinted(boar));
            host.Run("wait 0.2");
            Assert.True(IsTinted(wolf));
            Assert.Equal(boarOwn, Materials(boar));
            // The stub's == makes a destroyed clone equal null.
            Assert.All(deerClones, clone => Assert.True(clone == null));
        }

        [Fact]
        public void SecondPressPutsOriginalsBack() => AssertVisionEndsWithOriginals(() => host.Run("key F8"));

        [Fact]
        public void UnloadPutsOriginalsBack() => AssertVisionEndsWithOriginals(() => host.Unload());

        private void AssertVisionEndsWithOriginals(Action endVision)
        {
            Character boar = host.Spawn("Boar", false);
            Material[] originals = Materials(boar);
            host.Run("key F8");
            Material[] clones = Materials(boar);
            endVision();
            Assert.Equal(originals, Materials(boar));
            Assert.All(clones, clone => Assert.True(clone == null));
        }

        [Fact]
        public void ChangedKeyDoesNothingWhileTyping()
        {
            Character boar = host.Spawn("Boar", false);
            // Binding the same section and key returns the plug-in's entry, so setting Value
            // changes its key while it runs.
            host.Plugin.Config.Bind("Predator Vision Controls", "ToggleVisionKey", new KeyboardShortcut(KeyCode.F8), "").Value =
                new KeyboardShortcut(KeyCode.F9);
            Chat chat = new GameObject("Chat").AddComponent<Chat>();
            chat.focused = true;
            host.Run("key F9");
            Assert.False(IsTinted(boar));
            // The button registered at load keeps F8 and is checked on its own.
            host.Run("key F8");
            Assert.True(IsTinted(boar));

            // This press turns vision off again, so the TextInput case starts untinted.
            host.Run("key F8");
            chat.focused = false;
            TextInput.visible = true;
            host.Run("key F9");
            Assert.False(IsTinted(boar));
            TextInput.visible = false;
            host.Run("key F9");
            Assert.True(IsTinted(boar));
        }
    }
}
