/*
 * Installs a downloaded update file, reporting success or failure through callbacks.
 */
using System;

namespace ValvaTec.Updater
{
    public interface IUpdateApplier
    {
        void ApplyUpdate(string filePath, Action complete, Action<string> error);
    }
}
