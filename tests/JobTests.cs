using System.Linq;
using UnityEngine;
using Xunit;

namespace BelveVex.Tests
{
    // One short test a job of ../shared/PLAN.md, through the plug-in as the example loads it.
    public class JobTests : SceneTest
    {
        [Fact]
        public void Load_LogsTheVersion()
        {
            Assert.Contains("Skin Mod v28.0.0 loaded!", Output.ToString());
        }

        [Fact]
        public void F8_TogglesBrarerixAndBackToNormal()
        {
            Renderer gnome = (Renderer)Local.handController.GetComponentInChildren(typeof(SkinnedMeshRenderer), true);
            Renderer heldItem = (Renderer)Local.handController.Find("HeldItem").GetComponent(typeof(Renderer));
            Scene.Frame();

            GameObject model = Model(Local);
            Assert.Equal("CustomSkin_1_0", model.name);
            Assert.Equal(Controller(Local).position, model.transform.position);
            Assert.False(gnome.enabled);
            Assert.True(heldItem.enabled);
            Assert.Equal(200f, Local.healthBase.maxHealth);
            Assert.Empty(model.GetComponentsInChildren(typeof(Rigidbody), true));
            Assert.Empty(model.GetComponentsInChildren(typeof(Collider), true));
            Assert.All(model.GetComponentsInChildren(typeof(MonoBehaviour), true), c => Assert.StartsWith("Brarerix", c.GetType().Name));

            Scene.Frame(KeyCode.F8);
            Scene.Frame();
            Assert.Null(Model(Local));
            Assert.True(gnome.enabled);
            Assert.Equal(100f, Local.healthBase.maxHealth);

            Scene.Frame(KeyCode.F8);
            Assert.Equal("CustomSkin_1_0", Model(Local).name);
        }
    }
}
