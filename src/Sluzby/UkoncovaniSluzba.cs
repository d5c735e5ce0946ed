/*
 * Runs three exit steps in a fixed order (backup, write of the last access, then release), each on
 * a thread-pool task. Each step's status goes to a callback, and failures are collected as
 * messages instead of being thrown. The step numbers sent to the callback are display indices, not
 * execution order: the backup is 2, the write is 1 and the release is 3. The returned list is
 * empty when nothing failed.
 */
namespace Účetní.Sluzby
{
    /// <summary>
    /// Provádí kroky po schválení ukončení aplikace bez zásahu do uživatelského rozhraní.
    /// Zápis posledního přístupu a uvolnění zámku se provedou vždy, i když záloha selže.
    /// </summary>
    internal static class UkoncovaniSluzba
    {
        internal static async System.Threading.Tasks.Task<
            global::System.Collections.Generic.List<string>
        > ProvestAsync(
            global::System.Action zapis,
            global::System.Func<bool> zaloha,
            global::System.Action uvolneni,
            global::System.Action<int, Účetní.Okna.StavUkoncovani> stav
        )
        {
            // Shared by the local functions below. Every caught failure, including a failure of
            // the status callback itself, ends up here and is returned to the caller.
            var vysledek = new global::System.Collections.Generic.List<string>();

            // Marks the step as running, runs the action off the calling thread, then marks it
            // done. An exception becomes a message made of the description, a blank line and the
            // exception text, and the step gets the warning state.
            async global::System.Threading.Tasks.Task SpustitKrokAsync(
                int cislo,
                global::System.Action akce,
                string popisChyby
            )
            {
                ZmenitStav(cislo, Účetní.Okna.StavUkoncovani.Probiha);
                try
                {
                    await global::System.Threading.Tasks.Task.Run(akce);
                    ZmenitStav(cislo, Účetní.Okna.StavUkoncovani.Hotovo);
                }
                catch (global::System.Exception ex)
                {
                    vysledek.Add(popisChyby + "\n\n" + ex.Message);
                    ZmenitStav(cislo, Účetní.Okna.StavUkoncovani.Varovani);
                }
            }

            // Unlike the other steps, a false return from the backup (nothing changed) marks the
            // step as skipped and adds no message. Only a thrown exception adds the text.
            async global::System.Threading.Tasks.Task SpustitZalohuAsync()
            {
                ZmenitStav(2, Účetní.Okna.StavUkoncovani.Probiha);
                try
                {
                    var obsahujeSoubor = await global::System.Threading.Tasks.Task.Run(zaloha);
                    ZmenitStav(
                        2,
                        obsahujeSoubor
                            ? Účetní.Okna.StavUkoncovani.Hotovo
                            : Účetní.Okna.StavUkoncovani.Preskoceno
                    );
                }
                catch (global::System.Exception ex)
                {
                    vysledek.Add(
                        "Automatickou zálohu se nepodařilo vytvořit. Zkontrolujte databázi a vytvořte zálohu ručně.\n\n"
                            + ex.Message
                    );
                    ZmenitStav(2, Účetní.Okna.StavUkoncovani.Varovani);
                }
            }

            // A throwing status display must not abort the exit sequence, so its failure is
            // recorded as a message naming the step number.
            void ZmenitStav(int cislo, Účetní.Okna.StavUkoncovani hodnota)
            {
                try
                {
                    stav(cislo, hodnota);
                }
                catch (global::System.Exception ex)
                {
                    vysledek.Add(
                        $"Stav kroku {cislo} se nepodařilo zobrazit: {ex.Message}"
                    );
                }
            }

            // The backup runs before the last-access write, so the write happens even when the
            // backup only warns or fails.
            try
            {
                await SpustitZalohuAsync();
                await SpustitKrokAsync(
                    1,
                    zapis,
                    "Nepodařilo se zapsat poslední přístup."
                );
            }
            finally
            {
                // The release sits in finally, so the lock is freed even if an earlier step lets
                // an exception escape.
                await SpustitKrokAsync(
                    3,
                    uvolneni,
                    "Při ukončení se nepodařilo uložit údaje o databázi nebo uvolnit zámek:"
                );
            }

            return vysledek;
        }
    }
}
