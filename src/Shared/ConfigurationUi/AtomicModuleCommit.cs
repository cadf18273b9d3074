using System;
using System.Collections.Generic;
using System.IO;

namespace Odinplus.Shared.ConfigurationUi
{
    /// <summary>
    /// Applies and saves a module's settings as one step: either all of it lands, or the values and the
    /// file are put back as they were.
    /// </summary>
    public static class AtomicModuleCommit
    {
        /// <summary>
        /// Refuses, changing nothing, when the file's text on disk is not observedCfg (a missing file
        /// counts as empty). When apply, save or afterSave throws, rollback runs and the file's earlier
        /// text is written back; if that fails too, onRollbackFailure gets its message. The first error
        /// is then rethrown.
        /// </summary>
        public static void ExecuteCfg(string path, Action apply, Action save, Action afterSave, Action rollback,
            Action<string> onRollbackFailure, string observedCfg)
        {
            var existed = File.Exists(path);
            var earlierText = existed ? File.ReadAllText(path) : string.Empty;
            if (earlierText != observedCfg)
                throw new InvalidOperationException("The configuration file changed on disk since it was last read. Read it again before saving.");

            try
            {
                apply();
                save();
                afterSave();
            }
            catch
            {
                try
                {
                    rollback();
                    if (existed)
                        File.WriteAllText(path, earlierText);
                    else
                        File.Delete(path);
                }
                catch (Exception rollbackError)
                {
                    onRollbackFailure(rollbackError.Message);
                }
                throw;
            }
        }

        /// <summary>
        /// Runs every action even when some throw, then throws what failed.
        /// </summary>
        public static void RestoreAll(IEnumerable<Action> actions)
        {
            var errors = new List<Exception>();
            foreach (var action in actions)
            {
                try
                {
                    action();
                }
                catch (Exception exception)
                {
                    errors.Add(exception);
                }
            }

            if (errors.Count > 0)
                throw new AggregateException("Some settings could not be restored.", errors);
        }
    }
}
