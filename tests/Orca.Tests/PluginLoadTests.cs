/*
 * Creates every concrete GH_Component in the plugin assembly by reflection and checks that the
 * component and each of its parameters has attributes. It then calls the protected
 * RegisterInputParams and RegisterOutputParams again on fresh parameter managers. The input and
 * output counts must exactly double, which holds only if construction registered every declared
 * parameter and nothing extra.
 */
using System;
using System.Linq;
using System.Reflection;
using Grasshopper.Kernel;
using Xunit;

namespace Orca.Tests
{
    public class PluginLoadTests
    {
        [Fact]
        public void EveryComponentInstantiatesWithItsParamsRegistered()
        {
            // The assembly is found through OrcaInfo, and abstract bases are skipped because
            // Activator cannot create them.
            var types = typeof(Orca.GH.OrcaInfo).Assembly.GetTypes()
                .Where(t => typeof(GH_Component).IsAssignableFrom(t) && !t.IsAbstract).ToList();
            Assert.NotEmpty(types);
            // Both registration methods are protected instance members of GH_Component, so the
            // lookup uses non-public flags.
            const BindingFlags Flags = BindingFlags.Instance | BindingFlags.NonPublic;
            foreach (var type in types)
            {
                // Each component type needs a public parameterless constructor, or CreateInstance
                // throws and the test fails.
                var component = (GH_Component)Activator.CreateInstance(type);
                // These counts, taken before the second registration, are the baseline for the
                // doubling check.
                int inputs = component.Params.Input.Count, outputs = component.Params.Output.Count;
                Assert.NotNull(component.Attributes);
                Assert.All(component.Params.Input.Concat(component.Params.Output), p => Assert.NotNull(p.Attributes));
                // Registering once more adds exactly what creation registered, so nothing the
                // component declares was left out.
                typeof(GH_Component).GetMethod("RegisterInputParams", Flags)
                    .Invoke(component, new object[] { new GH_Component.GH_InputParamManager(component) });
                typeof(GH_Component).GetMethod("RegisterOutputParams", Flags)
                    .Invoke(component, new object[] { new GH_Component.GH_OutputParamManager(component) });
                Assert.Equal(2 * inputs, component.Params.Input.Count);
                Assert.Equal(2 * outputs, component.Params.Output.Count);
            }
        }
    }
}
