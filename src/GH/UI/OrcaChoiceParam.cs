/*
 * A text input whose value, while no wire feeds it, is picked from a fixed list in its right-click
 * menu. Picking an entry records an undo step, replaces the stored value and re-solves the
 * document.
 */
using System;
using System.Windows.Forms;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Parameters;
using Grasshopper.Kernel.Types;

namespace Orca.GH.UI
{
    /// <summary>
    /// A text parameter whose unconnected value is set from a choice list in its
    /// right-click menu.
    /// </summary>
    public sealed class OrcaChoiceParam : Param_String
    {
        private static readonly Guid TypeGuid = new Guid("f4b1c6e2-9a70-4d38-8b15-2c9e7a0d5f31");
        private readonly string[] _choices;

        public OrcaChoiceParam() : this("Choice", "Choice", "", Array.Empty<string>(), null) { }

        public OrcaChoiceParam(string name, string nickname, string description,
            string[] choices, string defaultValue)
        {
            Name = name;
            NickName = nickname;
            Description = description;
            // A null list becomes empty, so the menu shows no choices.
            _choices = choices ?? Array.Empty<string>();
            Access = GH_ParamAccess.item;
            Optional = true;
            // A null default leaves the stored data empty, and CurrentValue then reports an empty
            // string.
            if (defaultValue != null) PersistentData.Append(new GH_String(defaultValue));
        }

        public override Guid ComponentGuid { get { return TypeGuid; } }
        public override GH_Exposure Exposure { get { return GH_Exposure.hidden; } }

        public override void AppendAdditionalMenuItems(ToolStripDropDown menu)
        {
            Menu_AppendWireDisplay(menu);
            Menu_AppendDisconnectWires(menu);
            // Choices appear only while nothing is wired in, because a connected source takes the
            // place of the stored value.
            if (_choices.Length > 0 && SourceCount == 0)
            {
                Menu_AppendSeparator(menu);
                var current = CurrentValue();
                foreach (var c in _choices)
                {
                    var choice = c;
                    // The check mark matches ignoring case, so a stored "fine" marks the "Fine"
                    // entry.
                    bool isCurrent = string.Equals(current, choice, StringComparison.OrdinalIgnoreCase);
                    Menu_AppendItem(menu, choice, (s, e) => SetValue(choice), true, isCurrent);
                }
            }
            Menu_AppendSeparator(menu);
            base.AppendAdditionalMenuItems(menu);
        }

        private string CurrentValue()
        {
            return (PersistentData.FirstItem(true) as GH_String)?.Value ?? "";
        }

        private void SetValue(string value)
        {
            RecordUndoEvent("Set " + Name);
            // Clearing before appending keeps exactly one stored value; ExpireSolution(true) then
            // recomputes downstream with it.
            PersistentData.Clear();
            PersistentData.Append(new GH_String(value));
            ExpireSolution(true);
        }
    }
}
