using System;
using TrarsUI.Shared.DTOs;

namespace CustomMacroBase
{
    /// <summary>
    /// Base of every macro the host loads. The host shows <see cref="MainGate"/>, the root of the
    /// macro's toggle tree, writes what the macro prints, and starts the macro with <see cref="Init"/>.
    /// </summary>
    public abstract class MacroBase
    {
        /// <summary>Root of the macro's toggle tree.</summary>
        public ToggleTreeViewNode MainGate { get; } = new ToggleTreeViewNode();

        /// <summary>Raised for each line the macro prints; the host writes it to its log.</summary>
        public event Action<string>? Printed;

        public void Print(string text) => Printed?.Invoke(text);

        /// <summary>Called once by the host to start the macro.</summary>
        public abstract void Init();
    }
}
