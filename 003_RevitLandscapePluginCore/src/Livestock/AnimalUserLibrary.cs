using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RevitLandscapePlugin.Core.Livestock
{
    // Personal additions to the animal library: new breeds, whole species,
    // or corrections to bundled figures. Kept outside the package so a
    // reinstall does not wipe them, and usable as a pack on another computer.
    public sealed class AnimalUserLibrary
    {
        [JsonPropertyName("version")] public int Version { get; set; } = 1;
        [JsonPropertyName("breeds")] public List<UserBreed> Breeds { get; set; } = new List<UserBreed>();
        [JsonPropertyName("species")] public List<AnimalSpecies> Species { get; set; } = new List<AnimalSpecies>();

        public sealed class UserBreed
        {
            [JsonPropertyName("species")] public string SpeciesId { get; set; }
            [JsonPropertyName("breed")] public AnimalBreed Breed { get; set; }
        }

        private static readonly JsonSerializerOptions Json = new JsonSerializerOptions { WriteIndented = true, DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

        // Set when Load found a file it could not read.
        private bool _unreadable;

        /// <summary>
        /// Settable so that Load and Save can point elsewhere. Both read it at call time.
        /// </summary>
        public static string Path { get; set; } =
            System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "WelroVia", "animal-library.json");

        public static AnimalUserLibrary Load()
        {
            try
            {
                // A missing file, malformed JSON, a read error or a literal null all yield an
                // empty library. Errors are swallowed.
                if (!File.Exists(Path)) return new AnimalUserLibrary();
                return JsonSerializer.Deserialize<AnimalUserLibrary>(File.ReadAllText(Path)) ?? new AnimalUserLibrary();
            }
            catch (Exception) { return new AnimalUserLibrary { _unreadable = File.Exists(Path) }; }
        }

        public void Save()
        {
            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(Path));
            if (_unreadable && File.Exists(Path))
            {
                // The file on disk could not be read at load time; keep a copy before replacing it.
                File.Copy(Path, Path + ".unreadable", true);
                _unreadable = false;
            }
            File.WriteAllText(Path, ToJson());
            // Reloads so the combined library picks up the saved entries. Exceptions from writing
            // are not caught here.
            AnimalLibrary.Reload();
        }

        public string ToJson() => JsonSerializer.Serialize(this, Json);
        /// <summary>
        /// Unlike Load, this throws on malformed JSON.
        /// </summary>
        public static AnimalUserLibrary FromJson(string json) => JsonSerializer.Deserialize<AnimalUserLibrary>(json) ?? new AnimalUserLibrary();

        // Replace or add one breed in one species.
        public void SetBreed(string speciesId, AnimalBreed breed)
        {
            // Breed ids are unique across all species, so an entry with the same id under another
            // species is removed too. The stored copy is a snapshot: later edits to the caller's
            // object are not saved. The breed must not be null.
            Breeds.RemoveAll(b => b.Breed?.Id == breed.Id);
            Breeds.Add(new UserBreed { SpeciesId = speciesId, Breed = Copy(breed) });
        }

        public void RemoveBreed(string breedId) => Breeds.RemoveAll(b => b.Breed?.Id == breedId);

        public void SetSpecies(AnimalSpecies species)
        {
            var s = Copy(species);
            // The species record is stored without breeds, because user breeds live in Breeds.
            s.Breeds = new List<AnimalBreed>();   // species without breeds, which are user entries
            Species.RemoveAll(x => x.Id == species.Id);
            Species.Add(s);
        }

        public void RemoveSpecies(string id) => Species.RemoveAll(s => s.Id == id);

        // Combine two user libraries: this one saved, packs merged on top.
        public void Merge(AnimalUserLibrary other)
        {
            // Entries without ids are skipped. On a clash the incoming entry wins and moves to the
            // end of the list.
            foreach (var u in other.Breeds.Where(b => b.Breed?.Id != null && b.SpeciesId != null))
                SetBreed(u.SpeciesId, u.Breed);
            foreach (var u in other.Species.Where(s => s.Id != null))
                SetSpecies(u);
        }

        // Apply user entries over the bundled library: species replace the
        // bundled species records, breeds replace or join their species.
        public AnimalLibrary Apply(AnimalLibrary bundled)
        {
            // Works on a deep copy, so the bundled library itself is never changed.
            var lib = Copy(bundled);
            foreach (var mine in Species)
            {
                // Species ids that already exist in the bundled library are replaced; others are added.
                int i = lib.Species.FindIndex(s => s.Id == mine.Id);
                if (i >= 0)
                {
                    var s = Copy(mine);
                    s.Breeds = lib.Species[i].Breeds;   // keep the bundled breeds unless overridden below
                    lib.Species[i] = s;
                }
                else
                {
                    var s = Copy(mine);
                    s.Breeds = new List<AnimalBreed>();   // user breeds are added below
                    lib.Species.Add(s);
                }
            }
            // Runs after the species pass so that breeds land in the replaced species records.
            // Breeds naming a species the library lacks are dropped.
            foreach (var u in Breeds.Where(b => b.Breed?.Id != null))
            {
                var sp = lib.Species.FirstOrDefault(s => s.Id == u.SpeciesId);
                if (sp == null) continue;
                int i = sp.Breeds.FindIndex(b => b.Id == u.Breed.Id);
                if (i >= 0) sp.Breeds[i] = Copy(u.Breed);
                else sp.Breeds.Add(Copy(u.Breed));
            }
            return lib;
        }

        /// <summary>
        /// Deep copy by JSON round trip with default options, so only serialised properties
        /// survive.
        /// </summary>
        public static T Copy<T>(T value) =>
            JsonSerializer.Deserialize<T>(JsonSerializer.Serialize(value));
    }
}
