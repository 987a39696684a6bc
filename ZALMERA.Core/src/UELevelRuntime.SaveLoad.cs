/*
 * Restores a saved level from a binary save and brings it back into play. LoadSavedWorld reads the
 * header, then rebuilds every saved object from its class, flags, state frame and tagged property
 * values, and then rebinds the LevelInfo, clock and actor list. ReadValue decodes each tagged
 * value and ReadProps calls it for each property. The entry travel section is written by
 * WriteEntryTravel, read back by ReadEntryTravel and skipped by SkipEntryTravel, so all three must
 * keep the same layout. BootstrapLoadedWorld takes the travel set that LoadSavedWorld left in
 * _loadedEntryTravel and starts play, and LoadSavedWorldAndBootstrap runs the whole sequence in
 * order.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using ZALMERA.Core;
using UELib;
using UELib.Core;
using UELib.Flags;

namespace ZALMERA.UEScript;

public sealed partial class UELevelRuntime
{
	/// <summary>
	/// Returns an entry for each actor with a positive export index. Any failure, including a map
	/// mismatch or a bad tag, resets the world and rethrows, so a half-loaded level never stays in
	/// place.
	/// </summary>
	public List<UEActorGraphLoader.ActorEntry> LoadSavedWorld(string mapPath, byte[] data, UEInterpreter interp)
	{
		if (interp == null)
		{
			throw new ArgumentNullException(nameof(interp));
		}
		// ReadValue uses this to resolve ClassIn tags against the map being loaded.
		_loadingSaveMapPath = mapPath;
		using var reader = new BinaryReader(new MemoryStream(data), Encoding.UTF8);
		int version = ReadVersion(reader);
		ReadHeaderMods(reader, version);
		string savedMap = reader.ReadString();
		// Only the file name without extension is compared, ignoring case, so "DM-Deck.unr"
		// matches a save that recorded "dm-deck".
		if (!string.Equals(savedMap, Path.GetFileNameWithoutExtension(mapPath), StringComparison.OrdinalIgnoreCase))
		{
			throw new InvalidDataException($"the save was made on {savedMap}, but {Path.GetFileName(mapPath)} is being loaded");
		}
		long fileClock = reader.ReadInt64();
		int levelInfoIndex = reader.ReadInt32();
		// Version 1 saves carry an extra table of string and int pairs; it is read and discarded
		// to keep the stream aligned.
		if (version == 1)
		{
			for (int count = reader.ReadInt32(), index = 0; index < count; index++)
			{
				reader.ReadString();
				reader.ReadInt32();
			}
		}
		int actorCount = reader.ReadInt32();
		int objectCount = reader.ReadInt32();
		try
		{
			LoadWorldGeometry(mapPath);
			// Every object is created before any is read, so an ObjRef can point to an object that
			// comes later in the file.
			var objects = new UEObject[objectCount];
			for (int index = 0; index < objectCount; index++)
			{
				objects[index] = new UEObject { Interp = interp };
			}
			// This marks the registry size before loading, so the packages that class resolution
			// adds can be listed for the log later.
			int packagesBefore = UEClassRegistry.Shared.Packages.Count;
			for (int index = 0; index < objectCount; index++)
			{
				LoadProgress?.Invoke();
				string className = reader.ReadString();
				string packageName = reader.ReadString();
				UClass cls = UEActorGraphLoader.ResolveSavedClass(packageName, className, mapPath);
				if (cls is null)
				{
					throw new InvalidDataException($"LoadSavedWorld: class {packageName}.{className} not found in the registry");
				}
				UEObject obj = objects[index];
				obj.Class = cls;
				obj.LoadDefaults();
				obj.Destroyed = reader.ReadBoolean();
				string stateName = reader.ReadString();
				// An empty saved state name means no state.
				obj.CurrentStateName = stateName.Length == 0 ? null : stateName;
				obj.TimerRate = reader.ReadSingle();
				obj.TimerCounter = reader.ReadSingle();
				obj.TimerLoop = reader.ReadBoolean();
				int disabledCount = reader.ReadInt32();
				// A nonzero count is rejected outright rather than skipped.
				if (disabledCount != 0)
				{
					throw new InvalidDataException($"LoadSavedWorld: {className}#{index} carries {disabledCount} entries of the removed event-disable table "
						+ "(D-20) — the game did not write it; the file is not a game save");
				}
				if (reader.ReadBoolean())
				{
					string frameState = reader.ReadString();
					string frameLabel = reader.ReadString();
					int codeOffset = reader.ReadInt32();
					ulong latentWord = reader.ReadUInt64();
					// From version 3 the latent state is stored by name, and older saves store it
					// as an int; the flag passed below tells RestoreStateFrame which layout the
					// frame came from.
					LatentRunState latentState = version >= 3 ? LatentFromName(reader.ReadString()) : LatentFromV2(reader.ReadInt32());
					float latentTime = reader.ReadSingle();
					Dictionary<string, object> frameProps = ReadProps(reader, objects, interp, $"{className}#{index}.StateFrame");
					interp.RestoreStateFrame(obj, frameState, frameLabel, codeOffset, latentWord, latentState, latentTime, frameProps, version >= 3);
				}
				// Saved properties overwrite the class defaults loaded above, so a property
				// missing from the save keeps its default.
				foreach (KeyValuePair<string, object> prop in ReadProps(reader, objects, interp, $"{className}#{index}"))
				{
					obj.Props[prop.Key] = prop.Value;
				}
			}
			_loadedEntryTravel = null;
			// Dependencies and entry travel exist only from version 5; older saves leave
			// _loadedEntryTravel null, and BootstrapLoadedWorld then uses an empty set.
			if (version >= 5)
			{
				ReadDeps(reader);
				_loadedEntryTravel = ReadEntryTravel(reader, interp, mapPath, null);
			}
			var raisedPackages = new List<string>();
			for (int index = packagesBefore; index < UEClassRegistry.Shared.Packages.Count; index++)
			{
				raisedPackages.Add(UEClassRegistry.Shared.Packages[index].PackageName);
			}
			// The first actorCount objects in the table are the level's actors; the rest are other
			// objects that the actors refer to.
			var actors = new List<UEObject>(actorCount);
			for (int index = 0; index < actorCount; index++)
			{
				actors.Add(objects[index]);
			}
			// The pending package name, set for example by RetargetTravelToMap, is used once and
			// then cleared.
			LevelPackageName = _pendingLevelPackage;
			_pendingLevelPackage = null;
			foreach (UEObject actor in actors)
			{
				if (actor != null)
				{
					actor.OuterPath = LevelPackageName;
				}
			}
			SetActors(actors);
			RebuildAnimChannelsFromAuxAnims();
			UEObject levelInfo = levelInfoIndex >= 0 ? objects[levelInfoIndex] : null;
			if (levelInfo == null)
			{
				throw new InvalidDataException("LoadSavedWorld: the save has no LevelInfo");
			}
			// The value is kept as text for reporting, with "absent" when the save has no
			// LevelAction.
			LoadedSaveLevelAction = levelInfo.Props.TryGetValue("LevelAction", out object levelAction) ? UEInterpreter.ToInt(levelAction).ToString() : "absent";
			// TimeSeconds and Game are read before BindWorldLevelInfo and written back after it,
			// so the saved values are the ones that remain.
			object timeSeconds = levelInfo.GetProp(PK.TimeSeconds);
			object game = levelInfo.GetProp(PK.Game);
			interp.BindWorldLevelInfo(levelInfo);
			NoteBoundWorldLevelInfo(interp, levelInfo);
			levelInfo.Props["TimeSeconds"] = timeSeconds ?? 0f;
			if (game is UEObject gameObject)
			{
				levelInfo.Props["Game"] = gameObject;
				gameObject.Props["Level"] = levelInfo;
			}
			// The clock is fixed point with 32 fraction bits: 1.5 seconds becomes 1.5 × 4294967296
			// = 6442450944. The checked cast turns an out-of-range time into an exception, which
			// the catch below handles like any other load failure.
			RestoreLevelClock(levelInfo, checked((long)(UEInterpreter.AsFloat(levelInfo.GetProp(PK.TimeSeconds)) * 4294967296.0)));
			UpdateTime(levelInfo);
			// The set of used names is rebuilt from the loaded actors, destroyed ones included.
			_occupiedObjectNames.Clear();
			foreach (UEObject actor in actors)
			{
				object name = actor?.GetProp(PK.Name);
				if (name != null)
				{
					_occupiedObjectNames.Add(name.ToString());
				}
			}
			InitCollisionHash();
			ApplyLoadMapLevelEnterText(_capturedUrl?.Map ?? Path.GetFileName(mapPath));
			var placed = new List<UEActorGraphLoader.ActorEntry>();
			foreach (UEObject actor in actors)
			{
				int exportIndex = UEInterpreter.ToInt(actor.GetProp(PK.ExportIndex));
				if (exportIndex > 0)
				{
					placed.Add(new UEActorGraphLoader.ActorEntry(exportIndex, actor.GetProp(PK.Name)?.ToString(), actor.Class?.Name?.ToString(), null, actor));
				}
			}
			UEObject player = null;
			// The player is the first actor that is not destroyed, is a PlayerPawn and has
			// bIsPlayer set; it is used only for the log line.
			foreach (UEObject actor in actors)
			{
				if (actor != null && !actor.Destroyed && UEInterpreter.ClassIsA(actor.Class, "PlayerPawn") && UEInterpreter.ToBool(actor.GetProp(PK.bIsPlayer)))
				{
					player = actor;
					break;
				}
			}
			Log($"loadgame map={Path.GetFileName(mapPath)} actors={actorCount} objects={objectCount} placed={placed.Count} "
				+ $"packages_raised={(raisedPackages.Count == 0 ? "-" : string.Join(",", raisedPackages))} "
				+ $"clock={_clockFixed} file_clock={fileClock} time={UEInterpreter.AsFloat(levelInfo.GetProp(PK.TimeSeconds))} "
				+ $"player={player?.GetProp(PK.Name)} at={player?.GetProp(PK.Location)} state={player?.CurrentStateName}");
			return placed;
		}
		catch
		{
			ResetWorld(interp);
			throw;
		}
	}

	/// <summary>
	/// Reads a count and then that many key and value pairs. Keys are compared with
	/// UEPropNameComparer, and a repeated key keeps the last value read. The where string grows
	/// with each key so that errors name the exact property path.
	/// </summary>
	private Dictionary<string, object> ReadProps(BinaryReader r, UEObject[] table, UEInterpreter interp, string where)
	{
		int count = r.ReadInt32();
		var props = new Dictionary<string, object>(UEPropNameComparer.Instance);
		for (int index = 0; index < count; index++)
		{
			string key = r.ReadString();
			props[key] = ReadValue(r, table, interp, where + "." + key);
		}
		return props;
	}

	/// <summary>
	/// Decodes one value from its leading tag byte. Object references are indices into table, so
	/// the caller must have filled the table first. In tolerant mode, set by ReadEntryTravel,
	/// unknown classes and package objects become SaveUnresolved markers instead of errors.
	/// </summary>
	private object ReadValue(BinaryReader r, UEObject[] table, UEInterpreter interp, string where)
	{
		SaveValueTag tag = (SaveValueTag)r.ReadByte();
		switch (tag)
		{
			case SaveValueTag.Null:
				return null;
			case SaveValueTag.Bool:
				return r.ReadBoolean();
			case SaveValueTag.Byte:
				return r.ReadByte();
			case SaveValueTag.Int:
				return r.ReadInt32();
			case SaveValueTag.Float:
				return r.ReadSingle();
			case SaveValueTag.Double:
				return r.ReadDouble();
			case SaveValueTag.Long:
				return r.ReadInt64();
			case SaveValueTag.String:
				return r.ReadString();
			case SaveValueTag.Name:
				return new UEName(r.ReadString());
			case SaveValueTag.Vector:
				return new UEVector(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
			case SaveValueTag.Rotator:
				return new UERotator(r.ReadInt32(), r.ReadInt32(), r.ReadInt32());
			case SaveValueTag.Plane:
			{
				float x = r.ReadSingle();
				float y = r.ReadSingle();
				float z = r.ReadSingle();
				float w = r.ReadSingle();
				return new UEPlane(x, y, z, w);
			}
			case SaveValueTag.Resource:
			{
				string kind = r.ReadString();
				string package = r.ReadString();
				string group = r.ReadString();
				string name = r.ReadString();
				// Empty group or name strings stand for no value and become null.
				return new UEResourceRef(kind, package, group.Length == 0 ? null : group, name.Length == 0 ? null : name);
			}
			// ClassIn resolves by package and name against the map being loaded. The Class tag
			// below looks up by name alone.
			case SaveValueTag.ClassIn:
			{
				string package = r.ReadString();
				string name = r.ReadString();
				try
				{
					return UEActorGraphLoader.ResolveSavedClass(package, name, _loadingSaveMapPath);
				}
				catch (InvalidDataException) when (_tolerantRead)
				{
					return new SaveUnresolved("class " + package + "." + name);
				}
			}
			case SaveValueTag.Class:
			{
				string name = r.ReadString();
				UClass cls = UEClassRegistry.Shared.Find(name);
				if (cls is not null)
				{
					return cls;
				}
				if (_tolerantRead)
				{
					return new SaveUnresolved("class " + name);
				}
				throw new InvalidDataException($"LoadSavedWorld: {where}: class {name} not found");
			}
			case SaveValueTag.ModelRef:
				return new UEModelRef(r.ReadString(), r.ReadInt32());
			case SaveValueTag.Struct:
			{
				string structName = r.ReadString();
				// An empty struct name gives a struct value with no class; its fields are still
				// read.
				var value = new UEObject
				{
					Class = structName.Length == 0 ? null : UEClassRegistry.Shared.Find(structName),
					Interp = interp,
					IsStruct = true
				};
				foreach (KeyValuePair<string, object> prop in ReadProps(r, table, interp, where))
				{
					value.Props[prop.Key] = prop.Value;
				}
				return value;
			}
			case SaveValueTag.ObjRef:
			{
				int index = r.ReadInt32();
				// Any negative index is a null reference.
				if (index < 0)
				{
					return null;
				}
				if (index >= table.Length || table[index] == null)
				{
					throw new InvalidDataException($"LoadSavedWorld: {where}: reference to object #{index} outside the table");
				}
				return table[index];
			}
			case SaveValueTag.PackageObject:
			{
				string path = r.ReadString();
				object export = UEClassRegistry.Shared.FindExport(path);
				if (export is not null)
				{
					return export;
				}
				if (_tolerantRead)
				{
					return new SaveUnresolved("package object " + path);
				}
				throw new InvalidDataException($"LoadSavedWorld: {where}: package object {path} not found");
			}
			case SaveValueTag.ObjArray:
			{
				int count = r.ReadInt32();
				var items = new UEObject[count];
				for (int index = 0; index < count; index++)
				{
					int reference = r.ReadInt32();
					items[index] = reference < 0 ? null : table[reference];
				}
				return items;
			}
			case SaveValueTag.StringList:
			{
				int count = r.ReadInt32();
				var items = new List<string>(count);
				for (int index = 0; index < count; index++)
				{
					items.Add(r.ReadString());
				}
				return items;
			}
			case SaveValueTag.List:
			{
				int count = r.ReadInt32();
				var items = new List<object>(count);
				for (int index = 0; index < count; index++)
				{
					items.Add(ReadValue(r, table, interp, $"{where}[{index}]"));
				}
				return items;
			}
			default:
				throw new InvalidDataException($"LoadSavedWorld: {where}: unknown tag {tag}");
		}
	}

	/// <summary>
	/// Returns null when the scan finds no entry travel section, as in saves older than version 5.
	/// Passing a non-null dropped list turns on tolerant reading, and each record or property that
	/// no longer fits the current scripts is listed there instead of failing.
	/// </summary>
	public Dictionary<string, List<TravelActor>> TravelInfoFromSave(byte[] data, string mapPath, UEInterpreter interp, List<string> dropped)
	{
		SaveScan scan = ScanSavedGame(data, null);
		if (scan.EntryTravelAt < 0)
		{
			return null;
		}
		using (var reader = new BinaryReader(new MemoryStream(data), Encoding.UTF8))
		{
			// The reader jumps straight to the offset the scan found, skipping the object table.
			reader.BaseStream.Position = scan.EntryTravelAt;
			return ReadEntryTravel(reader, interp, mapPath, dropped);
		}
	}

	/// <summary>
	/// The layout is a key count, then for each key the key and a record count, then for each
	/// record the package, class, name and a property count, and for each property its name, a kind
	/// byte (0 plain value, 1 actor reference, 2 struct delta) and its payload. ReadEntryTravel and
	/// SkipEntryTravel must match this layout exactly.
	/// </summary>
	private void WriteEntryTravel(BinaryWriter w, Dictionary<string, List<TravelActor>> set)
	{
		// One reference map is shared by all WriteValue calls in the section.
		var refs = new Dictionary<UEObject, int>(UERefComparer<UEObject>.Instance);
		w.Write(set.Count);
		foreach (KeyValuePair<string, List<TravelActor>> entry in set)
		{
			w.Write(entry.Key ?? "");
			w.Write(entry.Value.Count);
			foreach (TravelActor actor in entry.Value)
			{
				// Import stubs are swapped for the real registered class where one is found, so
				// the saved package and name resolve on load.
				UClass cls = UEClassRegistry.IsImportStub(actor.Class)
					? UEClassRegistry.Shared.FindForStub(actor.Class) ?? actor.Class
					: actor.Class;
				w.Write(cls?.Package?.PackageName ?? "");
				w.Write(cls?.Name?.ToString() ?? "");
				w.Write(actor.Name ?? "");
				w.Write(actor.Props.Count);
				foreach (KeyValuePair<string, object> prop in actor.Props)
				{
					w.Write(prop.Key);
					switch (prop.Value)
					{
						case TravelActorRef actorRef:
							w.Write((byte)1);
							// A has-name flag is written before the name, so a null name and an
							// empty name stay distinct when read back.
							w.Write(actorRef.Name != null);
							w.Write(actorRef.Name ?? "");
							break;
						case TravelStructDelta delta:
							w.Write((byte)2);
							w.Write(delta.Fields.Count);
							foreach (KeyValuePair<string, object> field in delta.Fields)
							{
								w.Write(field.Key);
								WriteValue(w, field.Value, refs, null, prop.Key);
							}
							break;
						default:
							w.Write((byte)0);
							WriteValue(w, prop.Value, refs, null, prop.Key);
							break;
					}
				}
			}
		}
	}

	/// <summary>
	/// Reads past an entry travel section without building anything, following the layout written
	/// by WriteEntryTravel.
	/// </summary>
	private static void SkipEntryTravel(BinaryReader r)
	{
		for (int keys = Count(r, "travel keys"); keys > 0; keys--)
		{
			r.ReadString();
			for (int records = Count(r, "travel records"); records > 0; records--)
			{
				r.ReadString();
				r.ReadString();
				r.ReadString();
				for (int props = Count(r, "travel props"); props > 0; props--)
				{
					r.ReadString();
					switch (r.ReadByte())
					{
						case 0:
							SkipValue(r, 0, -1, null);
							break;
						case 1:
							r.ReadBoolean();
							r.ReadString();
							break;
						case 2:
							for (int fields = Count(r, "struct fields"); fields > 0; fields--)
							{
								r.ReadString();
								SkipValue(r, 0, -1, null);
							}
							break;
						default:
							throw new InvalidDataException("travel: unknown property kind");
					}
				}
			}
		}
	}

	/// <summary>
	/// Reads a length prefix and rejects negative values, so a corrupt count fails at once instead
	/// of skipping the loop.
	/// </summary>
	private static int Count(BinaryReader r, string what)
	{
		int count = r.ReadInt32();
		if (count < 0)
		{
			throw new InvalidDataException(what + " < 0");
		}
		return count;
	}

	/// <summary>
	/// When dropped is null, any class that cannot be resolved throws. Otherwise such actors are
	/// left out and listed. The tolerant flag is always reset in the finally block, even on
	/// failure.
	/// </summary>
	private Dictionary<string, List<TravelActor>> ReadEntryTravel(BinaryReader r, UEInterpreter interp, string mapPath, List<string> dropped)
	{
		var set = new Dictionary<string, List<TravelActor>>(UEPropNameComparer.Instance);
		// Travel values carry no object table, so any ObjRef tag with a non-negative index fails
		// here.
		UEObject[] noObjects = Array.Empty<UEObject>();
		_loadingSaveMapPath = mapPath;
		_tolerantRead = dropped != null;
		try
		{
			for (int keys = Count(r, "travel keys"); keys > 0; keys--)
			{
				string key = r.ReadString();
				var actors = new List<TravelActor>();
				for (int records = Count(r, "travel records"); records > 0; records--)
				{
					string package = r.ReadString();
					string className = r.ReadString();
					string name = r.ReadString();
					UClass cls = null;
					if (dropped == null)
					{
						cls = UEActorGraphLoader.ResolveSavedClass(package, className, mapPath);
					}
					else
					{
						try
						{
							cls = UEActorGraphLoader.ResolveSavedClass(package, className, mapPath);
						}
						catch (InvalidDataException)
						{
							dropped.Add($"{name}: class {package}.{className} is not in the current scripts");
						}
					}
					var actor = new TravelActor { Class = cls, Name = name };
					// Properties are read in full even for an actor whose class did not resolve,
					// so the stream stays aligned for the next record; their values are then
					// discarded.
					for (int props = Count(r, "travel props"); props > 0; props--)
					{
						string propName = r.ReadString();
						object value;
						switch (r.ReadByte())
						{
							case 0:
								value = ReadValue(r, noObjects, interp, "travel." + propName);
								break;
							case 1:
							{
								bool hasName = r.ReadBoolean();
								string refName = r.ReadString();
								value = new TravelActorRef(hasName ? refName : null);
								break;
							}
							case 2:
							{
								var delta = new TravelStructDelta();
								for (int fields = Count(r, "struct fields"); fields > 0; fields--)
								{
									string field = r.ReadString();
									delta.Fields[field] = ReadValue(r, noObjects, interp, "travel." + propName + "." + field);
								}
								value = delta;
								break;
							}
							default:
								throw new InvalidDataException("travel: unknown property kind");
						}
						if (cls is null)
						{
							continue;
						}
						// Misfit checks run only in tolerant mode. A strict read stores every
						// value as saved.
						if (dropped != null)
						{
							string misfit = TravelMisfit(cls, propName, value);
							if (misfit != null)
							{
								dropped.Add($"{name}.{propName}: {misfit}");
								continue;
							}
						}
						actor.Props[propName] = value;
					}
					if (cls is not null)
					{
						actors.Add(actor);
					}
				}
				set[key] = actors;
			}
			return set;
		}
		finally
		{
			_tolerantRead = false;
		}
	}

	/// <summary>
	/// Returns null when the value still fits the class's travel property, otherwise a short
	/// reason. A key such as "Ammo[2]" is split into the base name "Ammo" and the element 2, which
	/// must lie in 0 to ArrayDim − 1. The property is searched up the class chain, ignoring case.
	/// </summary>
	private static string TravelMisfit(UClass cls, string key, object v)
	{
		int bracket = key.IndexOf('[');
		string baseName = bracket > 0 ? key.Substring(0, bracket) : key;
		UProperty property = null;
		for (UClass current = cls; current is not null && property is null; current = UEClassRegistry.Shared.CanonicalSuper(current))
		{
			foreach (UProperty field in current.EnumerateFields<UProperty>())
			{
				if (string.Equals((string)field.Name, baseName, StringComparison.OrdinalIgnoreCase))
				{
					property = field;
					break;
				}
			}
		}
		if (property is null || !property.PropertyFlags.HasFlag(PropertyFlag.Travel))
		{
			return "no such travel property now";
		}
		if (bracket > 0)
		{
			// The span covers the text between the brackets: for "Ammo[2]" the bracket is at 4, so
			// it starts at 5 with length 7 − 4 − 2 = 1.
			if (!int.TryParse(key.AsSpan(bracket + 1, key.Length - bracket - 2), out int element) || element < 0 || element >= property.ArrayDim)
			{
				return "no element " + key + " now";
			}
		}
		// A key with no index is rejected when the property is now a static array.
		if (bracket < 0 && property.ArrayDim > 1)
		{
			return "now a static array";
		}
		switch (v)
		{
			case TravelActorRef:
				return IsActorReferenceProperty(property) ? null : "not an actor reference now";
			case TravelStructDelta delta:
				if (property is not UStructProperty structProperty)
				{
					return "not a struct now";
				}
				// Each field of a struct delta must exist in the struct or one of its supers and
				// fit that field's type.
				foreach (KeyValuePair<string, object> field in delta.Fields)
				{
					UProperty member = null;
					for (UStruct current = structProperty.Struct; current is not null && member is null; current = current.Super)
					{
						foreach (UProperty candidate in current.EnumerateFields<UProperty>())
						{
							if (string.Equals((string)candidate.Name, field.Key, StringComparison.OrdinalIgnoreCase))
							{
								member = candidate;
								break;
							}
						}
					}
					if (member is null || !TravelValueFits(member, field.Value, false))
					{
						return "struct field " + field.Key + " does not fit";
					}
				}
				return null;
			default:
				if (!TravelValueFits(property, v, true))
				{
					return "saved " + (v?.GetType().Name ?? "None") + " does not fit " + property.GetType().Name;
				}
				return null;
		}
	}

	/// <summary>
	/// Builds a one-line text form of a travel set for the log, in the form "[key]
	/// Class:Name{prop=value;...}". Floats use round-trip invariant formatting, and an empty set
	/// gives "-".
	/// </summary>
	private static string EntryTravelText(Dictionary<string, List<TravelActor>> set)
	{
		var text = new StringBuilder();
		foreach (KeyValuePair<string, List<TravelActor>> entry in set)
		{
			text.Append('[').Append(entry.Key).Append(']');
			foreach (TravelActor actor in entry.Value)
			{
				text.Append(' ').Append((string)actor.Class?.Name).Append(':').Append(actor.Name).Append('{');
				foreach (KeyValuePair<string, object> prop in actor.Props)
				{
					text.Append(prop.Key).Append('=');
					if (prop.Value is TravelStructDelta delta)
					{
						text.Append('(');
						foreach (KeyValuePair<string, object> field in delta.Fields)
						{
							text.Append(field.Key).Append(':').Append(field.Value).Append(',');
						}
						text.Append(')');
					}
					else
					{
						text.Append(prop.Value is float number ? number.ToString("R", CultureInfo.InvariantCulture) : prop.Value);
					}
					text.Append(';');
				}
				text.Append('}');
			}
		}
		return text.Length != 0 ? text.ToString() : "-";
	}

	/// <summary>
	/// The pending package is taken up by the next LoadSavedWorld as the level package name.
	/// </summary>
	internal void RetargetTravelToMap(string map)
	{
		if (_capturedUrl != null)
		{
			_capturedUrl.Map = map;
		}
		_pendingLevelPackage = map;
	}

	/// <summary>
	/// A null value fits any property. When element is false and the property is a static array,
	/// the value must be a list of exactly ArrayDim items, each checked as an element. A struct
	/// value fits only if every field of the struct and its supers is present and fits. Property
	/// types not listed here never fit.
	/// </summary>
	private static bool TravelValueFits(UProperty p, object v, bool element)
	{
		if (v == null)
		{
			return true;
		}
		if (!element && p.ArrayDim > 1)
		{
			if (v is not IList list || list.Count != p.ArrayDim)
			{
				return false;
			}
			foreach (object item in list)
			{
				if (!TravelValueFits(p, item, true))
				{
					return false;
				}
			}
			return true;
		}
		switch (p)
		{
			case UBoolProperty:
				return v is bool;
			case UFloatProperty:
				return v is float;
			case UIntProperty:
				return v is int;
			case UByteProperty:
				return v is byte;
			case UStrProperty:
				return v is string;
			case UNameProperty:
				return v is UEName;
			case UClassProperty:
				return v is UClass;
			case UObjectProperty:
				return v is UEObject obj && !obj.IsStruct;
			case UStructProperty structProperty:
				if (v is not UEObject structValue || !structValue.IsStruct)
				{
					return false;
				}
				for (UStruct current = structProperty.Struct; current is not null; current = current.Super)
				{
					foreach (UProperty field in current.EnumerateFields<UProperty>())
					{
						if (!structValue.Props.TryGetValue((string)field.Name, out object fieldValue) || !TravelValueFits(field, fieldValue, false))
						{
							return false;
						}
					}
				}
				return true;
			default:
				return false;
		}
	}

	/// <summary>
	/// Must run after LoadSavedWorld, since it takes over the entry travel set that the load left
	/// behind and clears it, so a later bootstrap will not reuse it.
	/// </summary>
	public UEObject BootstrapLoadedWorld(UEInterpreter interp, PlayWorldConfig cfg)
	{
		FrameProducer?.ResetForNewLevel();
		ArmFirstWindowFrame();
		ArmLoadStutter();
		// Travel info comes from the save through LevelEntryTravel, not from the config.
		cfg.TravelInfo = null;
		WriteLoadMapComputerName(interp);
		AdoptLoadedUrl(cfg);
		LevelEntryTravel = _loadedEntryTravel ?? new Dictionary<string, List<TravelActor>>(UEPropNameComparer.Instance);
		_loadedEntryTravel = null;
		Log("loadgame_entry_travel " + EntryTravelText(LevelEntryTravel));
		BuildLoadMapZoneDist();
		SetHighDetailMode(interp, true);
		_levelSlotOneLoaded = false;
		SortActorsForPlay();
		// Player links on saved PlayerPawns are cleared before the play actor is spawned, so none
		// of them keeps a stale link.
		foreach (UEObject actor in Actors)
		{
			if (actor != null && !actor.Destroyed && UEInterpreter.ClassIsA(actor.Class, "PlayerPawn"))
			{
				actor.Props["Player"] = null;
			}
		}
		UEObject player = SpawnPlayActorThenBrushTracker(interp, cfg);
		DetailChange(interp);
		WarmFirstUseCaches();
		Log($"loadgame_bootstrap player={player?.GetProp(PK.Name)} state={player?.CurrentStateName} "
			+ $"firstDynamic={FirstDynamicActor} actors={Actors.Count}");
		return player;
	}

	/// <summary>
	/// The order matters: teardown clears the previous world, the load fills the new one, and the
	/// load screen is built before bootstrap starts play.
	/// </summary>
	public UEObject LoadSavedWorldAndBootstrap(UEInterpreter interp, string mapPath, byte[] data, PlayWorldConfig cfg)
	{
		TeardownPlayWorld(interp);
		LoadSavedWorld(mapPath, data, interp);
		BuildLoadMapScreenOfLoadedLevel(interp);
		return BootstrapLoadedWorld(interp, cfg);
	}

	public void RequestOpen(UEInterpreter interp, string url)
	{
		// An open request is client travel of type 1 that carries no items.
		RequestClientTravel(url, 1, false);
		Log("open_request url=" + url);
	}

	/// <summary>
	/// Only records the request; nothing travels here. A null url is stored as an empty string.
	/// </summary>
	internal void RequestClientTravel(string url, int travelType, bool items)
	{
		_openRequestUrl = url ?? "";
		_openRequestType = travelType;
		_openRequestItems = items;
	}

	/// <summary>
	/// A null name gives the save directory itself combined with an empty string.
	/// </summary>
	public static string GameSaveInfoPath(string saveDir, string name) =>
		System.IO.Path.Combine(saveDir, name ?? "");
}
