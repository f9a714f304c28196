using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using DesignData.SDS2.Database;

namespace FabConnector.Sds2
{
    /// <summary>
    /// Drives the SDS/2 object model against the open project and pulls every member plus
    /// its materials and bolts into the Core extraction models.
    /// </summary>
    internal static class Sds2Extractor
    {
        /// <summary>
        /// Build one <see cref="BoltRecord"/> from an SDS/2 bolt and its owning member.
        /// </summary>
        [HandleProcessCorruptedStateExceptions]
        [System.Security.SecurityCritical]
        internal static BoltRecord MakeBoltRecord(DesignData.SDS2.Model.Bolt bolt, MemberRecord memberRecord)
        {
            // Reads in this initializer are not guarded here; a throw leaves the method, and the
            // caller counts the bolt as a partial read.
            var boltRecord = new BoltRecord
            {
                MemberNumber   = memberRecord.Number,
                Piecemark      = memberRecord.Piecemark,
                BoltType       = bolt.BoltType?.Description ?? "",
                Diameter       = bolt.Diameter,
                Length         = bolt.Length,
                GripLength     = bolt.GripLength,
                IsFieldBolt    = bolt.IsFieldBolt,
                IsTensionControl = bolt.IsTensionControl,
                IsSystemGenerated = bolt.IsSystemGenerated,
                BoltFinish     = bolt.Finish.ToString()
            };

            // Nut count and type.
            try
            {
                int nutCount = 0;
                string nutType = "";
                if (bolt.Nuts != null)
                {
                    foreach (DesignData.SDS2.Model.Nut nut in bolt.Nuts)
                    {
                        if (nut != null)
                        {
                            nutCount++;
                            if (nutType.Length == 0)
                            {
                                // The type comes from the first non-null nut; later nuts of
                                // another type are not reflected.
                                nutType = nut.NutType.ToString();
                            }
                        }
                    }
                }
                // Totals are stored only after the whole loop, so a throw mid-enumeration leaves
                // NutCount and NutType at their defaults.
                boltRecord.NutCount = nutCount;
                boltRecord.NutType  = nutType;
            }
            catch (Exception ex)
            {
                Logger.Warn(string.Format("Nuts unreadable for a bolt on member #{0}: {1}", memberRecord.Number, ex.Message));
            }

            // Washer count and type across the washers under the head and under the nut;
            // the type is taken from the first washer found.
            try
            {
                int washerCount = 0;
                string washerType = "";
                // Head washers are read first, so their type wins over the nut-side ones.
                foreach (DesignData.SDS2.Model.WasherList washerList in new[] { bolt.WashersUnderHead, bolt.WashersUnderNut })
                {
                    if (washerList == null)
                    {
                        continue;
                    }
                    foreach (DesignData.SDS2.Model.Washer washer in washerList)
                    {
                        if (washer == null)
                        {
                            continue;
                        }
                        // A washer quantity of zero or less counts as one; quantities 2 and 0 give
                        // 3.
                        washerCount += washer.Quantity > 0 ? (int)washer.Quantity : 1;
                        if (washerType.Length == 0)
                        {
                            washerType = washer.WasherType.ToString();
                        }
                    }
                }
                boltRecord.WasherCount = washerCount;
                boltRecord.WasherType  = washerType;
            }
            catch (Exception ex)
            {
                Logger.Warn(string.Format("Washers unreadable for a bolt on member #{0}: {1}", memberRecord.Number, ex.Message));
            }

            return boltRecord;
        }

        /// <summary>
        /// Round-trip numeric key for a nullable double (null-safe).
        /// </summary>
        internal static string QtyKey(double? v)
        {
            if (v == null)
            {
                return "";
            }
            // Rounding to 6 decimals gives values that differ only below 1e-6 the same key, e.g.
            // 10.0000001 and 10.0 both give "10". Invariant culture keeps the decimal point '.' on
            // any machine locale, and null ("") stays distinct from zero ("0").
            return Math.Round(v.Value, 6).ToString("R", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Round-trip numeric key for a double.
        /// </summary>
        internal static string QtyKey(double v)
        {
            // Same format as the nullable overload, so a double and a double? with equal values
            // produce the same key; this overload never returns "".
            return Math.Round(v, 6).ToString("R", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Collapse duplicate material lines by their full normalized tuple
        /// (Piecemark, Description, MaterialClass, Grade, Finish, IsMain, Weight, OrderLength,
        /// PartLength, Width, Thickness, RevisionDate — all null-safe). Matching rows are SUMMED
        /// into one row: Quantity += quantity, TotalWeight = Weight × merged Quantity. Drop
        /// nothing. Preserve first-seen order.
        /// </summary>
        internal static List<MaterialRecord> CollapseMaterials(List<MaterialRecord> items)
        {
            var order = new List<string>();
            var byKey = new Dictionary<string, MaterialRecord>(StringComparer.Ordinal);
            foreach (MaterialRecord m in items)
            {
                // Fields are joined with U+001F so that ("ab","c") and ("a","bc") give different
                // keys. string.Join writes a null field as empty, so null and "" strings fall into
                // the same group.
                string key = string.Join("\x1F", new[]
                {
                    m.Piecemark, m.Description, m.MaterialClass, m.Grade, m.Finish,
                    m.IsMain ? "1" : "0",
                    QtyKey(m.Weight), QtyKey(m.OrderLength), QtyKey(m.PartLength),
                    QtyKey(m.Width), QtyKey(m.Thickness),
                    m.RevisionDate?.ToString("o") ?? ""
                });
                // Any quantity below 1, including an unset 0, counts as one item; quantities 0 and
                // 3 merge to 1 + 3 = 4.
                int q = Math.Max(m.Quantity, 1);
                MaterialRecord existing;
                if (byKey.TryGetValue(key, out existing))
                {
                    existing.Quantity   += q;
                    // Weight is part of the key, so every merged row shares one unit weight and
                    // the total is recomputed rather than summed: weight 12.5 with quantities 2
                    // and 3 gives 12.5 × 5 = 62.5. The first-seen record itself is mutated and
                    // returned.
                    existing.TotalWeight = existing.Weight * existing.Quantity;
                }
                else
                {
                    m.Quantity    = q;
                    m.TotalWeight = m.Weight * q;
                    byKey[key]    = m;
                    order.Add(key);
                }
            }
            return order.Select(k => byKey[k]).ToList();
        }

        /// <summary>
        /// Collapse duplicate MEMBERS across the whole enumeration. Identity key is
        /// (Piecemark, MemberType, Shape, Grade, Finish, Sequence, Approval, Revision, Material
        /// count, Total weight, Length, IsHeld, IsExisting, HasMixedFinish, SubmittedForApproval,
        /// ReceivedForApproval, ModelCompleteDate, FabricationCompleteDate) — all null-safe. Each
        /// group takes the lowest Number as representative, reassigns children
        /// (materials/bolts) to it, rolls up Quantity = sum of member Quantity (each at least 1),
        /// ExtendedWeight = TotalWeight × Quantity, MemberNumbers = comma-joined ordered Numbers,
        /// HasDrawing = any group, HasSubmaterialDrawing = any group, HasNcFile = any group.
        /// First-seen order.
        /// </summary>
        internal static void CollapseMembers(List<MemberRecord> members, List<MaterialRecord> materials, List<BoltRecord> bolts,
            out List<MemberRecord> outMembers, out List<MaterialRecord> outMaterials, out List<BoltRecord> outBolts)
        {
            // Index materials and bolts by member number so children can follow their representative.
            var materialsByNumber = new Dictionary<int, List<MaterialRecord>>();
            // The index is keyed by the incoming MemberNumber and built before any reassignment
            // below, so lookups by each group member's original Number still find its children.
            // Children whose number belongs to no member are not carried to the output.
            foreach (MaterialRecord m in materials)
            {
                List<MaterialRecord> g;
                if (!materialsByNumber.TryGetValue(m.MemberNumber, out g))
                {
                    materialsByNumber[m.MemberNumber] = g = new List<MaterialRecord>();
                }
                g.Add(m);
            }
            var boltsByNumber = new Dictionary<int, List<BoltRecord>>();
            foreach (BoltRecord b in bolts)
            {
                List<BoltRecord> g;
                if (!boltsByNumber.TryGetValue(b.MemberNumber, out g))
                {
                    boltsByNumber[b.MemberNumber] = g = new List<BoltRecord>();
                }
                g.Add(b);
            }

            var order = new List<string>();
            var byKey = new Dictionary<string, List<MemberRecord>>(StringComparer.Ordinal);
            foreach (MemberRecord r in members)
            {
                // Number and Guid are not in the key, so identical members with different numbers
                // group together. TotalWeight and MaterialCount come from phase 2, so members
                // captured without details only group with members that also have zero weight and
                // count.
                string key = string.Join("\x1F", new[]
                {
                    r.Piecemark, r.MemberType, r.Shape, r.Grade, r.Finish,
                    r.Sequence, r.Approval, r.Revision, r.MaterialCount.ToString(),
                    QtyKey(r.TotalWeight), QtyKey(r.Length),
                    r.IsHeld ? "1" : "0", r.IsExisting ? "1" : "0", r.HasMixedFinish ? "1" : "0",
                    r.SubmittedForApproval?.ToString("o") ?? "",
                    r.ReceivedForApproval?.ToString("o") ?? "",
                    r.ModelCompleteDate?.ToString("o") ?? "",
                    r.FabricationCompleteDate?.ToString("o") ?? ""
                });
                List<MemberRecord> group;
                if (!byKey.TryGetValue(key, out group))
                {
                    byKey[key] = group = new List<MemberRecord>();
                    order.Add(key);
                }
                group.Add(r);
            }

            outMembers   = new List<MemberRecord>();
            outMaterials = new List<MaterialRecord>();
            outBolts     = new List<BoltRecord>();
            foreach (string key in order)
            {
                List<MemberRecord> group = byKey[key];
                // Representative = group's lowest Number (MemberNumbers join order stays by Number).
                MemberRecord rep = group.OrderBy(x => x.Number).First();
                // Each member counts at least once: quantities 0, 1 and 2 give 1 + 1 + 2 = 4, and
                // a TotalWeight of 150.0 then gives an ExtendedWeight of 600.0.
                rep.Quantity       = Math.Max(group.Sum(x => Math.Max(x.Quantity, 1)), 1);
                rep.ExtendedWeight = rep.TotalWeight * rep.Quantity;
                // Numbers are sorted ascending whatever the enumeration order, e.g. "12,40,57".
                rep.MemberNumbers  = string.Join(",", group.Select(x => x.Number).OrderBy(n => n));
                rep.HasDrawing          = group.Any(x => x.HasDrawing);
                rep.HasSubmaterialDrawing = group.Any(x => x.HasSubmaterialDrawing);
                rep.HasNcFile           = group.Any(x => x.HasNcFile);
                outMembers.Add(rep);

                var childMaterials = new List<MaterialRecord>();
                var childBolts     = new List<BoltRecord>();
                foreach (MemberRecord m in group)
                {
                    List<MaterialRecord> ms;
                    if (materialsByNumber.TryGetValue(m.Number, out ms))
                    {
                        foreach (MaterialRecord mat in ms)
                        {
                            mat.MemberNumber = rep.Number;
                            childMaterials.Add(mat);
                        }
                    }
                    List<BoltRecord> bl;
                    if (boltsByNumber.TryGetValue(m.Number, out bl))
                    {
                        foreach (BoltRecord b in bl)
                        {
                            b.MemberNumber = rep.Number;
                            // Bolts also take the representative's piecemark, because
                            // MakeBoltRecord copied it from their own member; materials keep their
                            // own piecemark.
                            b.Piecemark    = rep.Piecemark;
                            childBolts.Add(b);
                        }
                    }
                }
                // Collapse the group's children, now all under the representative.
                outMaterials.AddRange(CollapseMaterials(childMaterials));
                // Each group's children are collapsed separately, so materials and bolts never
                // merge across representatives.
                outBolts.AddRange(CollapseBolts(childBolts));
            }
        }

        /// <summary>
        /// Collapse duplicate bolt lines by their full normalized tuple (BoltType,
        /// Diameter, Length, GripLength, IsFieldBolt, IsTensionControl, IsSystemGenerated,
        /// BoltFinish, NutCount, NutType, WasherCount, WasherType — all null-safe). Matching rows
        /// are SUMMED into one row (Quantity += quantity only — bolts have no per-row extended).
        /// Drop nothing. Preserve first-seen order.
        /// </summary>
        internal static List<BoltRecord> CollapseBolts(List<BoltRecord> items)
        {
            var order = new List<string>();
            var byKey = new Dictionary<string, BoltRecord>(StringComparer.Ordinal);
            foreach (BoltRecord b in items)
            {
                // The key holds no MemberNumber or Piecemark, so bolts from different members
                // merge if they are passed together; the callers here pass one member's or one
                // group's bolts at a time.
                string key = string.Join("\x1F", new[]
                {
                    b.BoltType, QtyKey(b.Diameter), QtyKey(b.Length), QtyKey(b.GripLength),
                    b.IsFieldBolt ? "1" : "0", b.IsTensionControl ? "1" : "0", b.IsSystemGenerated ? "1" : "0",
                    b.BoltFinish, b.NutCount.ToString(), b.NutType, b.WasherCount.ToString(), b.WasherType
                });
                // Same at-least-one rule as materials. Only Quantity is summed, because bolt rows
                // carry no weight.
                int q = Math.Max(b.Quantity, 1);
                BoltRecord existing;
                if (byKey.TryGetValue(key, out existing))
                {
                    existing.Quantity += q;
                }
                else
                {
                    b.Quantity = q;
                    byKey[key] = b;
                    order.Add(key);
                }
            }
            return order.Select(k => byKey[k]).ToList();
        }

        /// <summary>
        /// Dispose a model object without letting a native teardown crash kill us.
        /// </summary>
        internal static void TryDispose(object o)
        {
            // Null and objects that are not IDisposable are ignored. Any exception from Dispose is
            // swallowed, so teardown never ends a member or the run.
            try
            {
                (o as IDisposable)?.Dispose();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Read one property from the model (a Func so the property access happens inside the
        /// protected region). A per-property failure is logged and resolves to the given
        /// fallback rather than aborting the member.
        /// </summary>
        [HandleProcessCorruptedStateExceptions]
        [System.Security.SecurityCritical]
        internal static T SafeRead<T>(Func<T> read, T fallback, string label, int memberNumber)
        {
            try
            {
                // The delegate runs inside the try, so a throw from the property getter comes back
                // as the fallback, including a corrupted-state exception admitted by the method's
                // attribute.
                return read();
            }
            catch (Exception ex)
            {
                Logger.Warn(string.Format("Member #{0}: {1} unreadable ({2}) — left at default.",
                    memberNumber, label, ex.GetType().Name));
                return fallback;
            }
        }

        /// <summary>
        /// Trim and convert SDS/2's placeholder "no revision" sentinels (which start with
        /// "No Revision..." or "Base Allocation...") to "". Case-insensitive StartsWith.
        /// </summary>
        internal static string NormalizeRevision(string raw)
        {
            // Blanks are trimmed first, so " no revision" still matches, while "Rev A" is returned
            // as is.
            string s = (raw ?? "").Trim();
            if (s.Length == 0)
            {
                return "";
            }
            // Only a prefix is tested, case-insensitively: "NO REVISION SET" also maps to "".
            if (s.StartsWith("No Revision", StringComparison.OrdinalIgnoreCase))
            {
                return "";
            }
            if (s.StartsWith("Base Allocation", StringComparison.OrdinalIgnoreCase))
            {
                return "";
            }
            return s;
        }

        /// <summary>
        /// First candidate that is not null/empty/whitespace, trimmed; else "".
        /// </summary>
        internal static string FirstNonEmpty(params string[] candidates)
        {
            foreach (string c in candidates)
            {
                // Whitespace-only candidates are skipped, so ("  ", " W-Beam ") returns "W-Beam".
                // Null entries are allowed.
                if (!string.IsNullOrWhiteSpace(c))
                {
                    return c.Trim();
                }
            }
            return "";
        }

        /// <summary>
        /// Best-effort read of a dimension from a material object that may or may not
        /// expose it. Tries the given property names in order via reflection
        /// (PropertyInfo.GetValue) and returns the first double found; resolves silently to null
        /// for missing/non-double/null/throwing properties (an absent dimension is real null, not zero).
        /// </summary>
        internal static double? ReadDimension(object material, params string[] propertyNames)
        {
            foreach (string name in propertyNames)
            {
                try
                {
                    // GetProperty matches names case-sensitively, hence both "WorkpointLength" and
                    // "WorkPointLength" are passed. An ambiguous match throws and is swallowed
                    // like any other failure.
                    PropertyInfo p = material.GetType().GetProperty(name);
                    if (p == null)
                    {
                        continue;
                    }
                    object v = p.GetValue(material);
                    // A double? holding a value boxes to double and matches; int, float or decimal
                    // values do not, and the next name is tried.
                    if (v is double d)
                    {
                        return d;
                    }
                }
                catch
                {
                }
            }
            return null;
        }

        /// <summary>
        /// Phase 1 (cheap brief) and phase 2 (deep detail) for one member.
        /// Each brief property is read through <see cref="SafeRead{T}"/>, so an unreadable
        /// property is withheld without losing the member. Phase 2 (materials and bolts) reads
        /// the member through Member.Get inside its own protected scope.
        /// TryDispose runs on the brief handle along every outcome path once phase 1 has passed.
        /// Returns false if the member was skipped (nativeCrash, duplicate and
        /// detailsUnavailable carry what happened so the per-sequence and main counters stay
        /// honest; partialReads counts materials/bolts that were skipped as unreadable).
        /// </summary>
        [HandleProcessCorruptedStateExceptions]
        [System.Security.SecurityCritical]
        internal static bool TryProcessMember(MemberHandle handle, int index,
            HashSet<string> sequenceFilter, HashSet<int> seenNumbers,
            out MemberRecord memberRecord, out List<MaterialRecord> memberMaterials, out List<BoltRecord> memberBolts,
            out bool nativeCrash, out bool duplicate, out bool detailsUnavailable, out int partialReads)
        {
            partialReads = 0;
            memberRecord = null;
            // The lists are created up front, so every false return still hands the caller empty,
            // non-null lists.
            memberMaterials = new List<MaterialRecord>();
            memberBolts = new List<BoltRecord>();
            nativeCrash = false;
            duplicate = false;
            detailsUnavailable = false;
            DesignData.SDS2.Model.MemberBrief memberBrief = null;
            try
            {
                memberBrief = DesignData.SDS2.Model.MemberBrief.Get(handle);
            }
            catch (Exception briefEx)
            {
                // Access violations and SEH exceptions can reach this catch because the method
                // carries HandleProcessCorruptedStateExceptions. They are counted apart from
                // ordinary read failures.
                nativeCrash = briefEx is AccessViolationException || briefEx is System.Runtime.InteropServices.SEHException;
                Logger.Warn(string.Format("Member at handle index {0} skipped — {1}: {2}",
                    index, briefEx.GetType().Name, briefEx.Message));
                return false;
            }
            if (memberBrief == null)
            {
                // A null brief sets no flag, so the caller counts it only as enumerated.
                return false;
            }
            try
            {
                // Dedupe BEFORE any expensive phase-1 reads: enumeration can yield duplicate
                // handles; a handle whose Number was already captured is skipped.
                if (seenNumbers != null && !seenNumbers.Add(memberBrief.Number))
                {
                    // Add has found this Number already present. The number is recorded before the
                    // sequence filter and before the remaining reads, so a later handle with the
                    // same Number is reported as a duplicate even when this one was filtered out
                    // or then failed.
                    duplicate = true;
                    TryDispose(memberBrief);
                    return false;
                }
                // Filter on Sequence.Name BEFORE the remaining property reads.
                if (sequenceFilter != null && !sequenceFilter.Contains(memberBrief.Sequence?.Name ?? ""))
                {
                    // A member with no sequence is compared as "", so only a filter containing ""
                    // admits it. Membership uses the set's own comparer.
                    TryDispose(memberBrief);
                    return false;
                }
                // Number and Piecemark are read outside SafeRead; a failure here lands in the
                // catch below and skips the member.
                memberRecord = new MemberRecord { Number = memberBrief.Number, Piecemark = memberBrief.Piecemark ?? "" };
                int memberNum = memberRecord.Number;
                memberRecord.MemberType = SafeRead(() => FirstNonEmpty(memberBrief.MemberDescription,
                    memberBrief.MemberType?.Name), "", "MemberDescription", memberNum);
                // Category is used only when the description and the type name are both blank or
                // unreadable.
                if (memberRecord.MemberType.Length == 0)
                {
                    memberRecord.MemberType = SafeRead(() => memberBrief.Category?.Name ?? "",
                        "", "Category", memberNum);
                }
                memberRecord.Shape            = SafeRead(() => memberBrief.Shape?.SectionSize ?? "", "", "Shape", memberNum);
                memberRecord.Grade            = SafeRead(() => memberBrief.Grade?.Name ?? "", "", "Grade", memberNum);
                memberRecord.Finish           = SafeRead(() => memberBrief.SurfaceFinish?.DisplayName ?? "", "", "SurfaceFinish", memberNum);
                memberRecord.Sequence         = SafeRead(() => memberBrief.Sequence?.Name ?? "", "", "Sequence", memberNum);
                memberRecord.Guid             = SafeRead(() => memberBrief.Guid?.ToString() ?? "", "", "Guid", memberNum);
                memberRecord.Approval         = SafeRead(() => memberBrief.Approval.ToString() ?? "", "", "Approval", memberNum);
                memberRecord.IsHeld           = SafeRead(() => memberBrief.IsHeld, false, "IsHeld", memberNum);
                memberRecord.SubmittedForApproval = SafeRead(() => memberBrief.SubmittedForApproval, (DateTime?)null, "SubmittedForApproval", memberNum);
                memberRecord.ReceivedForApproval  = SafeRead(() => memberBrief.ReceivedForApproval, (DateTime?)null, "ReceivedForApproval", memberNum);
                memberRecord.ModelCompleteDate    = SafeRead(() => memberBrief.ModelCompleteDate, (DateTime?)null, "ModelCompleteDate", memberNum);
                memberRecord.FabricationCompleteDate = SafeRead(() => memberBrief.FabricationCompleteDate, (DateTime?)null, "FabricationCompleteDate", memberNum);
                // MaterialCount/TotalWeight are NOT read from the brief — they are rolled up from
                // the materials read in phase 2.
                memberRecord.MaterialCount    = 0;
                memberRecord.TotalWeight      = 0;
                memberRecord.IsExisting       = SafeRead(() => memberBrief.IsExisting, false, "IsExisting", memberRecord.Number);
                // ShortDescription may yield null; NormalizeRevision treats null like "".
                memberRecord.Revision         = NormalizeRevision(SafeRead(() => memberBrief.Revision?.ShortDescription, "", "Revision", memberRecord.Number));
            }
            catch (Exception ex)
            {
                // memberRecord goes back to null so the caller never receives a half-filled
                // record.
                nativeCrash = ex is AccessViolationException || ex is System.Runtime.InteropServices.SEHException;
                memberRecord = null;
                Logger.Warn(string.Format("Member at handle index {0} skipped — {1} reading brief properties: {2}",
                    index, ex.GetType().Name, ex.Message));
                TryDispose(memberBrief);
                return false;
            }
            try
            {
                DesignData.SDS2.Model.Member member = DesignData.SDS2.Model.Member.Get(handle);
                // A null member leaves the record with brief data only and does not set
                // detailsUnavailable.
                if (member != null)
                {
                    // The member's type description, if readable, wins over the brief's.
                    string memberType = SafeRead(() => member.MemberTypeDescription, null,
                        "MemberTypeDescription", memberRecord.Number);
                    // A blank or unreadable description (fallback null) falls through to the value
                    // taken from the brief.
                    memberRecord.MemberType = FirstNonEmpty(memberType, memberRecord.MemberType);
                    // Materials — each one wrapped so ONE throwing material never aborts the member.
                    try
                    {
                        DesignData.SDS2.Model.MaterialList materialList = member.GetMaterial();
                        if (materialList != null)
                        {
                            int matIndex = 0;
                            foreach (DesignData.SDS2.Model.Material material in materialList)
                            {
                                matIndex++;
                                if (material == null)
                                {
                                    continue;
                                }
                                MaterialRecord materialRecord;
                                try
                                {
                                    if (material.IsMain)
                                    {
                                        // The main material's finish wins.
                                        try
                                        {
                                            // This is set before the record is built, so the
                                            // finish can change even if this material is then
                                            // skipped. The collapsed main material's non-blank
                                            // finish overrides it again below.
                                            memberRecord.Finish = material.SurfaceFinish?.DisplayName ?? memberRecord.Finish;
                                        }
                                        catch
                                        {
                                        }
                                    }
                                    // Quantity is left unset here and CollapseMaterials counts it
                                    // as one. MaterialClass takes the runtime type name, so
                                    // different material kinds with the same description stay on
                                    // separate lines.
                                    materialRecord = new MaterialRecord
                                    {
                                        MemberNumber  = memberRecord.Number,
                                        Piecemark     = material.Piecemark ?? "",
                                        Description   = material.Description ?? "",
                                        MaterialClass = material.GetType().Name,
                                        Grade         = material.Grade?.Name ?? "",
                                        IsMain        = material.IsMain,
                                        Weight        = material.Weight,
                                        TotalWeight   = material.Weight
                                    };
                                    try
                                    {
                                        materialRecord.Finish = material.SurfaceFinish?.DisplayName ?? "";
                                    }
                                    catch
                                    {
                                    }
                                    try
                                    {
                                        materialRecord.RevisionDate = material.RevisionDate;
                                    }
                                    catch
                                    {
                                    }
                                }
                                catch (Exception materialEx)
                                {
                                    // Only materials whose core fields throw are counted. Null
                                    // entries are skipped without counting, but matIndex still
                                    // numbers them, so the logged index matches the enumeration
                                    // position.
                                    partialReads++;
                                    Logger.Warn(string.Format("Member #{0}: material {1} skipped ", memberRecord.Number, matIndex) +
                                        "(" + materialEx.GetType().Name + ") — the member's other materials are unaffected.");
                                    continue;
                                }
                                // These dimensions are not exposed on every material kind, so they
                                // are read by name and may stay null.
                                materialRecord.OrderLength = ReadDimension(material, "OrderLength");
                                materialRecord.PartLength  = ReadDimension(material, "PartLength", "WorkpointLength", "WorkPointLength");
                                materialRecord.Width       = ReadDimension(material, "Width", "Diameter");
                                materialRecord.Thickness   = ReadDimension(material, "Thickness");
                                if (material.IsMain)
                                {
                                    // Member Length prefers PartLength; fall back to OrderLength.
                                    memberRecord.Length = memberRecord.Length ?? materialRecord.PartLength ?? materialRecord.OrderLength;
                                }
                                memberMaterials.Add(materialRecord);
                            }
                        }
                    }
                    catch (Exception materialsEx)
                    {
                        // A failure of the list itself is not counted in partialReads; materials
                        // added before the throw are kept.
                        Logger.Warn(string.Format("Materials skipped for member #{0}: {1}", memberRecord.Number, materialsEx.Message));
                    }

                    // Bolts — same per-use guard.
                    try
                    {
                        DesignData.SDS2.Model.BoltList boltList = member.GetBolts();
                        if (boltList != null)
                        {
                            int boltIndex = 0;
                            foreach (DesignData.SDS2.Model.Bolt bolt in boltList)
                            {
                                boltIndex++;
                                if (bolt == null)
                                {
                                    continue;
                                }
                                BoltRecord boltRecord;
                                try
                                {
                                    boltRecord = MakeBoltRecord(bolt, memberRecord);
                                }
                                catch (Exception boltEx)
                                {
                                    partialReads++;
                                    Logger.Warn(string.Format("Member #{0}: bolt {1} skipped ", memberRecord.Number, boltIndex) +
                                        "(" + boltEx.GetType().Name + ") — the member's other bolts are unaffected.");
                                    continue;
                                }
                                memberBolts.Add(boltRecord);
                            }
                        }
                    }
                    catch (Exception boltsEx)
                    {
                        Logger.Warn(string.Format("Bolts skipped for member #{0}: {1}", memberRecord.Number, boltsEx.Message));
                    }
                    // Collapse identical material lines, roll the collapsed set onto the member.
                    memberMaterials = CollapseMaterials(memberMaterials);
                    memberBolts = CollapseBolts(memberBolts);
                    memberRecord.MaterialCount = memberMaterials.Sum(m => m.Quantity);
                    // Member TotalWeight = sum of the collapsed material set.
                    memberRecord.TotalWeight   = memberMaterials.Sum(m => m.TotalWeight);
                    // Mixed finish: more than one distinct non-empty finish across the collapsed materials.
                    var memberFinishes = memberMaterials.Select(m => m.Finish)
                        .Where(f => !string.IsNullOrWhiteSpace(f))
                        .Distinct(StringComparer.OrdinalIgnoreCase)
                        .ToList();
                    // Finishes are compared case-insensitively, so "Red Oxide" and "red oxide"
                    // count as one.
                    memberRecord.HasMixedFinish = memberFinishes.Count > 1;
                    // The main material supplies the finish, and shape/grade where the brief left them empty.
                    MaterialRecord mainMaterial = memberMaterials.FirstOrDefault(m => m.IsMain);
                    if (mainMaterial != null)
                    {
                        if (!string.IsNullOrWhiteSpace(mainMaterial.Finish))
                        {
                            memberRecord.Finish = mainMaterial.Finish;
                        }
                        // Shape and Grade come from the brief reads or from SafeRead's ""
                        // fallback, so they are never null here.
                        if (memberRecord.Shape.Length == 0 && !string.IsNullOrWhiteSpace(mainMaterial.Description))
                        {
                            memberRecord.Shape = mainMaterial.Description;
                        }
                        if (memberRecord.Grade.Length == 0 && !string.IsNullOrWhiteSpace(mainMaterial.Grade))
                        {
                            memberRecord.Grade = mainMaterial.Grade;
                        }
                    }
                }
            }
            catch (Exception detailEx)
            {
                // Only failures outside the per-list guards land here, e.g. from Member.Get or the
                // collapse and rollup steps; the member is still returned as captured.
                detailsUnavailable = true;
                Logger.Warn(string.Format("Member #{0} ({1}): materials and bolts ", memberRecord.Number, memberRecord.Piecemark) +
                    "unavailable — phase 2 aborted with " + detailEx.GetType().Name + ": " + detailEx.Message +
                    ". The member itself was still captured from MemberBrief.");
            }
            finally
            {
                // Every return after phase 1 either disposes the brief itself or passes through
                // this finally, so it is disposed exactly once on each path.
                TryDispose(memberBrief);
            }
            return true;
        }

        /// <summary>
        /// Reads one persisted drawing STATUS record and captures it into our model.
        /// Only already-persisted status is read; nothing is activated, generated or saved.
        /// Returns false for sentinel rows and unreadable drawings.
        /// </summary>
        [HandleProcessCorruptedStateExceptions]
        [System.Security.SecurityCritical]
        internal static bool TryProcessDrawing(DrawingHandle dhandle, string tableStr, Dictionary<int, string> memberPiecemarks, out DrawingStatusRecord record)
        {
            record = null;
            try
            {
                // Any failure, including in Drawing.Get, returns false with record left null.
                DesignData.SDS2.Detail.DrawingStatus st = DesignData.SDS2.Detail.Drawing.Get(dhandle).Status;
                // The uint is reinterpreted, not range-checked: a value above int.MaxValue wraps
                // to a negative number, e.g. 4294967295 becomes -1, which is neither 0 nor a
                // captured member number.
                int memberNumber = unchecked((int)st.MemberNumber);   // uint → int; 0 = no member set
                string sheet = (st.Sheet ?? "").Trim();
                // Rows with no sheet name (or the *None* sentinel) AND no member number are skipped.
                if (sheet.Length == 0 || string.Equals(sheet, "*None*", StringComparison.OrdinalIgnoreCase))
                {
                    // Rows are dropped only when the sheet is blank or "*None*" and no member is
                    // set; a "*None*" sheet with a member number is kept and named "*None*.pdf".
                    if (memberNumber == 0)
                    {
                        return false;
                    }
                }
                // Denormalize the piecemark from the same project's captured member set. When the
                // drawing has no member number, the sheet name is kept as its linked piecemark.
                string mark;
                // A number not found leaves mark null, which is stored as "".
                memberPiecemarks.TryGetValue(memberNumber, out mark);
                string linkedMarks = "";
                if (memberNumber == 0 && sheet.Length > 0)
                {
                    linkedMarks = sheet;
                }

                // ".pdf" is appended unless already present in any case: "B12" becomes "B12.pdf",
                // while "B12.PDF" stays.
                record = new DrawingStatusRecord
                {
                    DrawingTable = tableStr,
                    MemberNumber = memberNumber,
                    MemberType = st.MemberType.ToString(),
                    Description = st.Description ?? "",
                    Sheet = sheet,
                    SheetRevision = st.SheetRevision?.ToString() ?? "",
                    Quantity = (int)st.Quantity,
                    Material = st.Material ?? "",
                    ApprovalStatus = st.ApprovalStatus.ToString(),
                    SentForApprovalDate = st.SentForApprovalDate,
                    ReceivedForApprovalDate = st.ReceivedForApprovalDate,
                    DetailCompleteDate = st.DetailCompleteDate,
                    DetailFrozenDate = st.DetailFrozenDate,
                    FabricatedDate = st.FabricatedDate,
                    InShopDate = st.InShopDate,
                    ActualShipDate = st.ActualShipDate,
                    ErectedDate = st.ErectedDate,
                    LastPlottedDate = st.LastPlottedDate,
                    Mark = mark ?? "",
                    LinkedPiecemarks = linkedMarks,
                    // Specific drawing type per source table.
                    DrawingType = DrawingTypeFor(tableStr),
                    Name = string.IsNullOrEmpty(sheet) ? "" : (sheet.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase) ? sheet : sheet + ".pdf")
                };
                return true;
            }
            catch (Exception ex)
            {
                Logger.Warn("Drawing skipped (" + tableStr + ") — " + ex.GetType().Name + ": " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Drawing kind per drawing table: Detail and MemberPiecemark are assembly drawings,
        /// Submaterial is a submaterial drawing, Erection* = GA; any other table keeps its name.
        /// </summary>
        internal static string DrawingTypeFor(string tableStr)
        {
            // The switch compares exactly; DetailSheet and GatherSheet fall to the default and
            // keep their table name.
            switch (tableStr)
            {
                case "Detail":           return "AssemblyDrawing";
                case "MemberPiecemark":  return "AssemblyDrawing";
                case "Submaterial":      return "SubmaterialDrawing";
                case "ErectionSheet":    return "GADrawing";
                case "ErectionView":     return "GADrawing";
                default:                 return tableStr;
            }
        }

        /// <summary>
        /// Enumerate every member of the job, grab materials/bolts via the SDS/2 Detail
        /// object model, read the drawing statuses, return the Core extraction models.
        /// Without a sequence filter, maxMembersForTest &gt; 0 caps the number of captured members.
        /// </summary>
        [HandleProcessCorruptedStateExceptions]
        [System.Security.SecurityCritical]
        internal static ExtractionResult Extract(Job job, HashSet<string> sequenceFilter, int maxMembersForTest, IExtractionProgress progress)
        {
            var result = new ExtractionResult();
            MemberHandleList members = job.Members;
            // The test cap applies only without a filter; a maxMembersForTest of 0 or less means
            // no cap.
            int cap = sequenceFilter != null ? 0 : maxMembersForTest;
            // With 500 handles and a cap of 20, total is 20. With a filter, total is every handle,
            // since the number of captures is not known in advance.
            int total = sequenceFilter != null ? members.Count : (cap > 0 && cap < members.Count ? cap : members.Count);
            result.MembersAttempted = total;
            bool filtered = sequenceFilter != null;

            progress.MembersStarted(total, filtered);
            progress.Log(filtered
                ? string.Format("Filtering {0} member(s) by sequence...", members.Count)
                : string.Format("Reading {0} members...", total));

            int captured = 0;
            int enumerated = 0;
            // Dedupe by MemberNumber across the whole enumeration: the member handle collection
            // can yield the same member more than once, which would re-add its materials/bolts.
            var seenNumbers = new HashSet<int>();
            foreach (MemberHandle handle in members)
            {
                // The cap counts captured members, not handles, so skipped handles do not use it
                // up; with a filter the loop never stops early.
                if (!filtered && captured >= total)
                {
                    break;
                }

                MemberRecord memberRecord;
                List<MaterialRecord> memberMaterials;
                List<BoltRecord> memberBolts;
                bool nativeCrash;
                bool duplicate;
                bool detailsUnavailable;
                int partialItems;
                if (!TryProcessMember(handle, enumerated, sequenceFilter, seenNumbers, out memberRecord, out memberMaterials, out memberBolts,
                    out nativeCrash, out duplicate, out detailsUnavailable, out partialItems))
                {
                    if (nativeCrash)
                    {
                        result.NativeCrashSkipped++;
                    }
                    if (duplicate)
                    {
                        result.DuplicatesSkipped++;
                    }
                    // enumerated was passed as the index before this increment, so handle indexes
                    // in the log are zero-based.
                    enumerated++;
                    progress.MemberProcessed(enumerated, captured, total, filtered,
                        result.Materials.Sum(x => x.Quantity), result.Bolts.Sum(x => x.Quantity));
                    continue;
                }
                if (detailsUnavailable)
                {
                    result.DetailsUnavailable++;
                }
                result.PartialItems += partialItems;
                result.Members.Add(memberRecord);
                result.Materials.AddRange(memberMaterials);
                result.Bolts.AddRange(memberBolts);
                captured++;
                enumerated++;
                progress.MemberProcessed(enumerated, captured, total, filtered,
                    result.Materials.Sum(x => x.Quantity), result.Bolts.Sum(x => x.Quantity));
            }
            if (result.PartialItems > 0)
            {
                progress.Log(string.Format("WARNING: {0} individual material(s)/bolt(s) were unreadable and ", result.PartialItems) +
                    "skipped. Their members and other parts came through normally — see the log.");
                Logger.Warn(string.Format("{0} individual material/bolt item(s) skipped.", result.PartialItems));
            }
            if (result.DetailsUnavailable > 0)
            {
                progress.Log(string.Format("WARNING: {0} of {1} members were captured ", result.DetailsUnavailable, result.Members.Count) +
                    "but their materials and bolts could not be read — material and bolt counts below are incomplete for those members. See the log for which ones.");
                Logger.Warn(string.Format("{0} member(s) captured without materials/bolts.", result.DetailsUnavailable));
            }
            if (result.DuplicatesSkipped > 0)
            {
                progress.Log(string.Format("Skipped {0} duplicate member handle(s) — {1} unique members kept.",
                    result.DuplicatesSkipped, result.Members.Count));
                Logger.Info(string.Format("Deduplicated member enumeration: {0} duplicate handle(s) skipped, {1} unique members.",
                    result.DuplicatesSkipped, result.Members.Count));
            }

            // ---- DRAWINGS EXTRACTION ----
            // Piecemark lookup built from the captured members.
            var memberPiecemarks = new Dictionary<int, string>();
            foreach (MemberRecord rec in result.Members)
            {
                // The first record wins for a repeated number; after dedupe each Number appears
                // only once.
                if (!memberPiecemarks.ContainsKey(rec.Number))
                {
                    memberPiecemarks[rec.Number] = rec.Piecemark;
                }
            }

            // Collect every drawing handle (table + handle) first, so the total is known.
            var candidateHandles = new List<(DrawingHandle handle, string tableStr)>();
            TableWithDrawings[] tables =
            {
                TableWithDrawings.Detail, TableWithDrawings.ErectionSheet, TableWithDrawings.DetailSheet,
                TableWithDrawings.GatherSheet, TableWithDrawings.Submaterial, TableWithDrawings.ErectionView
            };
            var readTables = new HashSet<int>();
            foreach (TableWithDrawings table in tables)
            {
                // Tables are deduplicated by numeric enum value, so an alias of an earlier table
                // is not read twice.
                if (!readTables.Add((int)table))
                {
                    // A table sharing an enum value with one already read would only yield
                    // the same drawings again.
                    Logger.Info(string.Format("Drawing table {0} shares an enum value with an earlier table — not read twice.", table));
                    continue;
                }
                try
                {
                    DrawingHandleList handleList = job.GetDrawingHandles(table);
                    string tableStr = table.ToString();
                    for (int i = 0; i < handleList.Count; i++)
                    {
                        // Handles are added one by one, so those gathered before a failure in this
                        // table stay queued; DrawingTablesRead is counted only when the whole
                        // table succeeds.
                        candidateHandles.Add((handleList[i], tableStr));
                    }
                    result.DrawingTablesRead++;
                    Logger.Info(string.Format("Drawing table {0}: {1} handle(s).", tableStr, handleList.Count));
                }
                catch (Exception ex)
                {
                    Logger.Warn(string.Format("Drawing table {0} skipped: {1}", table, ex.Message));
                }
            }
            // All handles are collected first so the total is known before DrawingsStarted.
            int drawingTotal = candidateHandles.Count;
            progress.DrawingsStarted(drawingTotal);
            progress.Log(string.Format("Reading {0} drawings...", drawingTotal));

            int drawingIndex = 0;
            foreach ((DrawingHandle dhandle, string tableStr) in candidateHandles)
            {
                DrawingStatusRecord dr;
                if (TryProcessDrawing(dhandle, tableStr, memberPiecemarks, out dr) && dr != null)
                {
                    result.Drawings.Add(dr);
                }
                drawingIndex++;
                progress.DrawingProcessed(drawingIndex, drawingTotal);
            }

            // HasDrawing: any captured drawing with a non-zero MemberNumber is bound to that member.
            var membersWithDrawings = new HashSet<int>(
                result.Drawings.Where(d => d.MemberNumber != 0).Select(d => d.MemberNumber));
            foreach (MemberRecord rec in result.Members)
            {
                // This overwrites any earlier value; drawings with MemberNumber 0 bind to no
                // member.
                rec.HasDrawing = membersWithDrawings.Contains(rec.Number);
            }

            // ---- SUBMATERIAL DRAWING FLAG ----
            // Every drawing's LinkedPiecemarks is split on ',', trimmed, empties dropped, into `subSet`.
            var subSet = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (DrawingStatusRecord d in result.Drawings)
            {
                // LinkedPiecemarks holds the sheet name of drawings without a member number, so
                // those sheet names are what get matched against piecemarks here.
                if (!string.IsNullOrEmpty(d.LinkedPiecemarks))
                {
                    foreach (string part in d.LinkedPiecemarks.Split(','))
                    {
                        string mk = part.Trim();
                        if (mk.Length > 0)
                        {
                            subSet.Add(mk);
                        }
                    }
                }
            }
            // Material piecemark → the member numbers carrying a material with that mark.
            var matNumbersByMark = new Dictionary<string, HashSet<int>>(StringComparer.OrdinalIgnoreCase);
            foreach (MaterialRecord m in result.Materials)
            {
                // Blank marks are skipped. Marks are matched case-insensitively but are not
                // trimmed, unlike the entries of subSet.
                if (string.IsNullOrWhiteSpace(m.Piecemark))
                {
                    continue;
                }
                HashSet<int> nums;
                if (!matNumbersByMark.TryGetValue(m.Piecemark, out nums))
                {
                    matNumbersByMark[m.Piecemark] = nums = new HashSet<int>();
                }
                nums.Add(m.MemberNumber);
            }
            // Members that carry a material whose mark has a linked drawing.
            var subDrawingMemberNumbers = new HashSet<int>();
            foreach (string mk in subSet)
            {
                HashSet<int> nums;
                if (matNumbersByMark.TryGetValue(mk, out nums))
                {
                    foreach (int num in nums)
                    {
                        subDrawingMemberNumbers.Add(num);
                    }
                }
            }
            foreach (MemberRecord rec in result.Members)
            {
                // Piecemark is never null, since it was set with ?? "" when the member was read. A
                // member qualifies by its own mark or by the mark of any material under its
                // number.
                rec.HasSubmaterialDrawing = (rec.Piecemark.Length > 0 && subSet.Contains(rec.Piecemark))
                    || subDrawingMemberNumbers.Contains(rec.Number);
            }

            return result;
        }
    }
}
