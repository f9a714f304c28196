/*
 * Adds SDS2 member data to an IFC STEP file by editing its text and leaves every existing entity
 * untouched. Enrich decodes the bytes and indexes members and materials by piecemark. It matches
 * element Names against those indexes, then writes a property set for each matched member and a
 * BaseQuantities set for each element name that has a usable length or weight. New entity ids
 * start above the highest existing id, and each new entity takes the next id in order of writing.
 * The whole block is inserted before the last ENDSEC, and the file's own unit declarations are
 * read only to be logged.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace FabConnector.Sds2
{
    /// <summary>
    /// Adds SDS2 properties to the elements in an IFC file.
    ///
    /// The file is rewritten as TEXT. Each element is matched on its Name to a piecemark, and a
    /// property set plus a BaseQuantities element quantity are appended before the last ENDSEC.
    /// Nothing already in the file is changed.
    /// </summary>
    internal static class IfcEnricher
    {
        /// <summary>
        /// A 64-character alphabet that maps each 6-bit value to one character when Guid22 builds a
        /// 22-character GlobalId.
        /// </summary>
        private const string B64 = "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz_$";
        private const double InchesToMetres = 0.0254;
        private const double PoundsToKilos = ReleaseContract.KgPerLb;
        private const double QuantityLengthUnitInMetres = 0.001;
        private const double QuantityMassUnitInKilos = 1.0;

        /// <summary>
        /// Captures the entity id and the third attribute, the Name, of the listed element types.
        /// The line must start with "#id=IFCTYPE('" and have no spaces between attributes, and the
        /// Name must be a quoted string, so a $ Name never matches.
        /// </summary>
        private static readonly Regex ElementRx = new Regex(
            @"^#(\d+)=IFC(?:BEAM|COLUMN|PLATE|MEMBER|ELEMENTASSEMBLY|DISCRETEACCESSORY|BUILDINGELEMENTPART|RAILING|STAIRFLIGHT|STAIR|RAMPFLIGHT|RAMP|BUILDINGELEMENTPROXY|FOOTING|SLAB|COVERING)\('[^']*',#\d+,'([^']*)'",
            RegexOptions.IgnoreCase | RegexOptions.Multiline | RegexOptions.Compiled);

        /// <summary>
        /// Matches every "#id=" at the start of a line, so only entities that begin a line count
        /// toward the highest id.
        /// </summary>
        private static readonly Regex MaxIdRx = new Regex(@"^#(\d+)=", RegexOptions.Multiline | RegexOptions.Compiled);

        // ---- IFC unit handling ----
        //
        // A file's units are declared once per file: SIUNIT and/or CONVERSIONBASEDUNIT entities,
        // each tagged LENGTHUNIT or MASSUNIT. They are read and reported; the quantities written
        // here always carry their own explicit MILLIMETRE/KILOGRAM unit.

        private static readonly Regex ConvUnitRx = new Regex(
            @"IFCCONVERSIONBASEDUNIT\(#\d+,\.(LENGTH|MASS)UNIT\.,'([^']*)'",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);
        private static readonly Regex SiUnitRx = new Regex(
            @"IFCSIUNIT\(\*,\.(LENGTH|MASS)UNIT\.,(\$|\.[A-Z]+\.),\.([A-Z]+)\.",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

        /// <summary>
        /// Metres per single length unit, read from the file. Returns null for anything it does
        /// not recognise.
        /// </summary>
        private static double? LengthUnitInMetres(string text)
        {
            // Conversion-based units are checked first, and the first recognised length name wins.
            // An unrecognised name such as a custom unit falls through to the SI search.
            foreach (Match m in ConvUnitRx.Matches(text))
            {
                if (!m.Groups[1].Value.Equals("LENGTH", StringComparison.OrdinalIgnoreCase)) continue;
                switch (m.Groups[2].Value.Trim().ToUpperInvariant())
                {
                    case "FOOT": case "FEET": return 0.3048;
                    case "INCH": case "INCHES": return InchesToMetres;
                    case "YARD": return 0.9144;
                }
            }
            // IFCSIUNIT(*,.LENGTHUNIT.,.MILLI.,.METRE.) gives PrefixFactor(".MILLI.") = 0.001
            // metres per unit, and a $ prefix gives 1.
            foreach (Match m in SiUnitRx.Matches(text))
            {
                if (!m.Groups[1].Value.Equals("LENGTH", StringComparison.OrdinalIgnoreCase)) continue;
                if (!m.Groups[3].Value.Equals("METRE", StringComparison.OrdinalIgnoreCase)) continue;
                return PrefixFactor(m.Groups[2].Value);
            }
            return null;
        }

        private static double? MassUnitInKilos(string text)
        {
            foreach (Match m in ConvUnitRx.Matches(text))
            {
                if (!m.Groups[1].Value.Equals("MASS", StringComparison.OrdinalIgnoreCase)) continue;
                switch (m.Groups[2].Value.Trim().ToUpperInvariant())
                {
                    case "POUND": case "POUNDS": return PoundsToKilos;
                    // A short ton is 2000 lb, which is 907.18474 kg.
                    case "TON": case "SHORT TON": return 907.18474;
                }
            }
            foreach (Match m in SiUnitRx.Matches(text))
            {
                if (!m.Groups[1].Value.Equals("MASS", StringComparison.OrdinalIgnoreCase)) continue;
                if (!m.Groups[3].Value.Equals("GRAM", StringComparison.OrdinalIgnoreCase)) continue;
                // The SI base is the gram, so the prefix factor is scaled to kilograms: .KILO.
                // gives 1000 * 0.001 = 1 kg, and no prefix gives 0.001 kg.
                return PrefixFactor(m.Groups[2].Value) * 0.001;
            }
            return null;
        }

        /// <summary>
        /// Factor for an IFC SIUnit prefix. Unknown prefixes return 1.
        /// </summary>
        private static double PrefixFactor(string prefix)
        {
            // The enclosing dots are stripped so that ".MILLI." and "MILLI" both match.
            switch ((prefix ?? "").Trim().Trim('.').ToUpperInvariant())
            {
                case "": case "$": return 1.0;
                case "KILO": return 1000.0;
                case "CENTI": return 0.01;
                case "MILLI": return 0.001;
                case "MICRO": return 0.000001;
                default: return 1.0;
            }
        }

        /// <summary>
        /// Returns the input array itself when there is nothing to do: empty input, no members, no
        /// element matching a piecemark, or no ENDSEC. Otherwise it returns new UTF-8 bytes with
        /// the added entities.
        /// </summary>
        internal static byte[] Enrich(byte[] ifcBytes, List<MemberRecord> members, List<MaterialRecord> materials)
        {
            if (ifcBytes == null || ifcBytes.Length == 0 || members == null || members.Count == 0) return ifcBytes;
            string text = Encoding.UTF8.GetString(ifcBytes);

            var byPiecemark = new Dictionary<string, MemberRecord>(StringComparer.OrdinalIgnoreCase);
            // Duplicate keys keep the first record. Piecemark lookups ignore case, so "B12" and
            // "b12" are one member.
            foreach (var m in members) if (!byPiecemark.ContainsKey(m.Piecemark)) byPiecemark[m.Piecemark] = m;
            var byMemberNumber = new Dictionary<int, MemberRecord>();
            foreach (var m in members) if (!byMemberNumber.ContainsKey(m.Number)) byMemberNumber[m.Number] = m;
            // material piecemark -> member number, for element names that are not a member piecemark
            var pieceToNumber = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            // Links a material piecemark to its owning member's number, which byMemberNumber then
            // resolves to a member. The first material row for a piecemark wins.
            foreach (var mat in materials) if (!pieceToNumber.ContainsKey(mat.Piecemark)) pieceToNumber[mat.Piecemark] = mat.MemberNumber;

            // Per-piecemark Length and Weight from the materials. A piecemark can appear on more
            // than one material row, so values are compared rather than summed; a disagreement
            // drops the value instead of picking one.
            var lenByPiecemark = new Dictionary<string, ElementQuantity>(StringComparer.OrdinalIgnoreCase);
            foreach (var mat in materials)
            {
                if (string.IsNullOrEmpty(mat.Piecemark)) continue;
                if (!lenByPiecemark.TryGetValue(mat.Piecemark, out var q))
                    lenByPiecemark[mat.Piecemark] = q = new ElementQuantity();
                // PartLength is used when present and OrderLength otherwise. Two rows at 120 and
                // 144 in mark the length as conflicting, while 120 and 120.0005 agree within the
                // 0.001 tolerance.
                q.Merge(mat.PartLength ?? mat.OrderLength, mat.Weight);
            }
            // The same from the members, used for elements named after a member piecemark.
            var lenByMemberPiecemark = new Dictionary<string, ElementQuantity>(StringComparer.OrdinalIgnoreCase);
            foreach (var m in members)
            {
                if (string.IsNullOrEmpty(m.Piecemark)) continue;
                if (!lenByMemberPiecemark.TryGetValue(m.Piecemark, out var q))
                    lenByMemberPiecemark[m.Piecemark] = q = new ElementQuantity();
                // Member Length and TotalWeight are merged in the same way, so two members sharing
                // a piecemark at different lengths also conflict.
                q.Merge(m.Length, m.TotalWeight);
            }

            // existing ids so new ones don't collide
            int next = 0;
            // Finds the highest id already used. For example, if the largest entity is #512, new
            // entities start at #513.
            foreach (Match m in MaxIdRx.Matches(text))
                if (int.TryParse(m.Groups[1].Value, out int id) && id > next) next = id;
            next++;

            var elementsByPiecemark = new Dictionary<string, List<int>>(StringComparer.OrdinalIgnoreCase);
            var quantityByName = new Dictionary<string, ElementQuantity>(StringComparer.OrdinalIgnoreCase);
            var elementsByName = new Dictionary<string, List<int>>(StringComparer.OrdinalIgnoreCase);
            // Three indexes are built here. elementsByPiecemark groups element ids by owning
            // member piecemark for the property sets. quantityByName and elementsByName are keyed
            // by the element's own Name for the quantity sets.
            foreach (Match m in ElementRx.Matches(text))
            {
                int elemId = int.Parse(m.Groups[1].Value);
                string objName = m.Groups[2].Value;
                if (string.IsNullOrEmpty(objName)) continue;
                string resolved = null;
                // A member piecemark match is tried first, so a name that is both a member and a
                // material piecemark is treated as a member.
                if (byPiecemark.ContainsKey(objName))
                {
                    resolved = objName;
                    if (lenByMemberPiecemark.TryGetValue(objName, out var sq))
                        RecordQuantity(quantityByName, elementsByName, objName, elemId, sq);
                }
                else if (pieceToNumber.TryGetValue(objName, out int num) && byMemberNumber.TryGetValue(num, out var bm))
                {
                    // A material-named element receives its parent member's property set. Its
                    // quantities still come from the material rows and stay keyed by the element's
                    // own name.
                    resolved = bm.Piecemark;
                    if (lenByPiecemark.TryGetValue(objName, out var mq))
                        RecordQuantity(quantityByName, elementsByName, objName, elemId, mq);
                }
                if (resolved != null)
                {
                    if (!elementsByPiecemark.ContainsKey(resolved)) elementsByPiecemark[resolved] = new List<int>();
                    elementsByPiecemark[resolved].Add(elemId);
                }
            }
            // No element matched, so the file is returned unchanged.
            if (elementsByPiecemark.Count == 0) return ifcBytes;

            var sb = new StringBuilder();
            // Each Add* helper sets props before it adds an id, which is why props is replaced at
            // the start of every member.
            List<int> props = null;
            // unit entities are emitted lazily, once each, only when a quantity needs them
            int massUnit = 0, lenUnit = 0;

            // Values are written measure-wrapped (IFCLABEL, IFCINTEGER, ...) because the declared
            // type of a single value is IfcValue, a select rather than a concrete measure.
            void AddLabel(string name, string value)
            {
                // Each helper writes one entity with the current id, records that id in props and
                // then advances next, so property ids always come before the set that lists them.
                sb.AppendLine($"#{next}=IFCPROPERTYSINGLEVALUE('{name}',$,IFCLABEL('{Esc(value)}'),$);");
                props.Add(next++);
            }
            void AddInteger(string name, int value)
            {
                sb.AppendLine($"#{next}=IFCPROPERTYSINGLEVALUE('{name}',$,IFCINTEGER({value}),$);");
                props.Add(next++);
            }
            void AddReal(string name, double value)
            {
                sb.AppendLine($"#{next}=IFCPROPERTYSINGLEVALUE('{name}',$,IFCREAL({StepReal(value)}),$);");
                props.Add(next++);
            }
            void AddBoolean(string name, bool value)
            {
                sb.AppendLine($"#{next}=IFCPROPERTYSINGLEVALUE('{name}',$,IFCBOOLEAN(.{(value ? "T" : "F")}.),$);");
                props.Add(next++);
            }
            void AddDate(string name, DateTime? value)
            {
                AddLabel(name, value.HasValue ? value.Value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) : "");
            }
            // An id of 0 means the unit has not been written yet. Real ids are at least 1, because
            // next starts one above the highest existing id. The unit is emitted the first time
            // any quantity asks for it and is reused after that.
            int LengthUnitId()
            {
                if (lenUnit == 0)
                {
                    sb.AppendLine($"#{next}=IFCSIUNIT(*,.LENGTHUNIT.,.MILLI.,.METRE.);");
                    lenUnit = next++;
                }
                return lenUnit;
            }
            int MassUnitId()
            {
                if (massUnit == 0)
                {
                    sb.AppendLine($"#{next}=IFCSIUNIT(*,.MASSUNIT.,.KILO.,.GRAM.);");
                    massUnit = next++;
                }
                return massUnit;
            }

            // Each member gets one property set and one relationship listing all its matched
            // elements. A beam named after a member and a plate named after one of its materials
            // both appear in that member's relationship.
            foreach (var entry in elementsByPiecemark)
            {
                // Keys come from member piecemarks, which are keys of byPiecemark, so this lookup
                // finds the member.
                if (!byPiecemark.TryGetValue(entry.Key, out var member)) continue;
                props = new List<int>();
                AddInteger("MemberNumber", member.Number);
                AddLabel("Piecemark", member.Piecemark);
                AddLabel("MemberType", member.MemberType);
                AddLabel("Shape", member.Shape);
                AddLabel("Grade", member.Grade);
                AddLabel("Finish", member.Finish);
                AddLabel("Sequence", member.Sequence);
                AddLabel("Approval", member.Approval);
                AddReal("TotalWeight_lbs", member.TotalWeight);
                if (member.Length.HasValue) AddReal("Length_in", member.Length.Value);
                AddInteger("MaterialCount", member.MaterialCount);
                AddInteger("Quantity", member.Quantity);
                if (!string.IsNullOrEmpty(member.MemberNumbers)) AddLabel("MemberNumbers", member.MemberNumbers);
                AddBoolean("HasDrawing", member.HasDrawing);
                AddBoolean("HasNcFile", member.HasNcFile);
                AddBoolean("IsHeld", member.IsHeld);
                AddBoolean("IsExisting", member.IsExisting);
                AddBoolean("HasMixedFinish", member.HasMixedFinish);
                if (!string.IsNullOrEmpty(member.Revision)) AddLabel("Revision", member.Revision);
                AddBoolean("HasSubmaterialDrawing", member.HasSubmaterialDrawing);
                if (!string.IsNullOrEmpty(member.Guid)) AddLabel("SDS2Guid", member.Guid);
                AddDate("SubmittedForApproval", member.SubmittedForApproval);
                AddDate("ReceivedForApproval", member.ReceivedForApproval);
                AddDate("ModelCompleteDate", member.ModelCompleteDate);
                AddDate("FabricationCompleteDate", member.FabricationCompleteDate);

                string propRefs = string.Join(",", props.Select(p => $"#{p}"));
                // The GlobalId is derived from the piecemark, so the same piecemark gives the same
                // GlobalId on every run.
                sb.AppendLine($"#{next}=IFCPROPERTYSET('{Guid22(member.Piecemark + "_pset")}',#2,'SDS2Connector',$,({propRefs}));");
                int psetId = next++;
                string elemRefs = string.Join(",", entry.Value.Select(id => $"#{id}"));
                // The relationship gets its own seed suffix so that its GlobalId differs from the
                // property set's.
                sb.AppendLine($"#{next}=IFCRELDEFINESBYPROPERTIES('{Guid22(member.Piecemark + "_rel")}',#2,'SDS2Connector',$,({elemRefs}),#{psetId});");
                next++;
            }

            // The declared file units are only reported. The quantities below do not depend on
            // them, because each quantity names its own unit entity.
            double? fileLenToMetres = LengthUnitInMetres(text);
            double? fileMassToKilos = MassUnitInKilos(text);
            Logger.Info("IFC quantities: file declares length=" + DescribeUnit(fileLenToMetres, "m") + ", mass=" + DescribeUnit(fileMassToKilos, "kg") +
                        "; quantities written in MILLIMETRE/KILOGRAM with an explicit IfcSIUnit on each one.");

            int written = 0, skipped = 0, lengthConflicts = 0, weightConflicts = 0;
            foreach (var entry in quantityByName)
            {
                ElementQuantity quantity = entry.Value;
                // Names reach quantityByName only through RecordQuantity, which also fills
                // elementsByName, so this guard is a consistency check.
                if (!elementsByName.TryGetValue(entry.Key, out var elemIds) || elemIds.Count == 0) continue;
                var quantityRefs = new List<int>();
                if (quantity.LengthConflict)
                {
                    lengthConflicts++;
                    Logger.Warn("IFC quantities: piecemark '" + entry.Key + "' is modelled at more than one length (" + quantity.ConflictNote +
                                ") - Length omitted for it rather than reporting one of them as fact. Worth checking in the model.");
                }
                if (quantity.WeightConflict)
                {
                    weightConflicts++;
                    Logger.Warn("IFC quantities: piecemark '" + entry.Key + "' is modelled at more than one weight - NetWeight omitted for it.");
                }
                // A conflicting length is null by this point, so it is left out while a valid
                // weight for the same name can still be written.
                if (quantity.LengthInches.HasValue && quantity.LengthInches.Value > 0)
                {
                    int unitId = LengthUnitId();
                    // Converts inches to millimetres: 120 in * 0.0254 / 0.001 = 3048 mm, written
                    // by StepReal as "3048.".
                    double length = quantity.LengthInches.Value * InchesToMetres / QuantityLengthUnitInMetres;
                    sb.AppendLine($"#{next}=IFCQUANTITYLENGTH('Length',$,#{unitId},{StepReal(length)});");
                    quantityRefs.Add(next++);
                }
                if (quantity.WeightPounds.HasValue && quantity.WeightPounds.Value > 0)
                {
                    int unitId = MassUnitId();
                    // Converts pounds to kilograms. QuantityMassUnitInKilos is 1, so the division
                    // leaves the value unchanged.
                    double weight = quantity.WeightPounds.Value * PoundsToKilos / QuantityMassUnitInKilos;
                    sb.AppendLine($"#{next}=IFCQUANTITYWEIGHT('NetWeight',$,#{unitId},{StepReal(weight)});");
                    quantityRefs.Add(next++);
                }
                // Neither value was usable (missing, zero or conflicting), so no empty element
                // quantity is written for this name.
                if (quantityRefs.Count == 0)
                {
                    skipped++;
                    continue;
                }
                string qtoRefs = string.Join(",", quantityRefs.Select(p => $"#{p}"));
                // The element quantity is named BaseQuantities and has one relationship covering
                // every element with this name.
                sb.AppendLine($"#{next}=IFCELEMENTQUANTITY('{Guid22(entry.Key + "_qto")}',#2,'BaseQuantities',$,$,({qtoRefs}));");
                int qtoId = next++;
                string elemRefs = string.Join(",", elemIds.Select(id => $"#{id}"));
                sb.AppendLine($"#{next}=IFCRELDEFINESBYPROPERTIES('{Guid22(entry.Key + "_qtorel")}',#2,'BaseQuantities',$,({elemRefs}),#{qtoId});");
                next++;
                written++;
            }
            Logger.Info($"IFC quantities: {written} BaseQuantities set(s) written covering " +
                        $"{elementsByName.Sum(kv => kv.Value.Count)} element(s), {skipped} skipped for missing " +
                        $"values, {lengthConflicts} length(s) and {weightConflicts} weight(s) omitted as contradictory.");

            // Looks for "\nENDSEC;" so that only an ENDSEC at the start of a line counts. The last
            // one closes the DATA section, so new entities land after all existing data.
            int endSec = text.LastIndexOf("\nENDSEC;", StringComparison.Ordinal);
            if (endSec < 0) return ifcBytes;
            // The trailing newlines are trimmed because the existing "\nENDSEC;" already provides
            // the line break before ENDSEC.
            text = text.Insert(endSec, "\n" + sb.ToString().TrimEnd('\r', '\n'));
            return Encoding.UTF8.GetBytes(text);
        }

        /// <summary>
        /// Several elements with the same name share one ElementQuantity. Each source is merged in,
        /// so a conflict from any source carries over, and every element id is collected for the
        /// one relationship.
        /// </summary>
        private static void RecordQuantity(Dictionary<string, ElementQuantity> byName, Dictionary<string, List<int>> elemIds,
                                           string name, int elemId, ElementQuantity source)
        {
            if (!byName.TryGetValue(name, out var quantity))
            {
                quantity = new ElementQuantity();
                byName[name] = quantity;
            }
            quantity.Merge(source);
            if (!elemIds.TryGetValue(name, out var ids))
            {
                ids = new List<int>();
                elemIds[name] = ids;
            }
            ids.Add(elemId);
        }

        /// <summary>
        /// STEP reals need a decimal point. "R" keeps round-trip precision with invariant
        /// formatting.
        /// </summary>
        private static string StepReal(double v)
        {
            string s = v.ToString("R", CultureInfo.InvariantCulture);
            int e = s.IndexOfAny(new[] { 'e', 'E' });
            // A plain integer gets a trailing point: 3048 becomes "3048.", while 2.5 stays as it
            // is.
            if (e < 0) return s.IndexOf('.') >= 0 ? s : s + ".";
            string mantissa = s.Substring(0, e);
            if (mantissa.IndexOf('.') >= 0) return s;
            // An exponent form without a point gets one in the mantissa: 1E-05 becomes "1.E-05".
            return mantissa + "." + s.Substring(e);
        }

        private static string DescribeUnit(double? unitInBase, string baseName)
        {
            if (!unitInBase.HasValue) return "unrecognised";
            return StepReal(unitInBase.Value) + " " + baseName;
        }

        private static string Esc(string s)
        {
            return (s ?? "").Replace("'", "''");
        }

        /// <summary>
        /// Builds a deterministic 22-character IFC GlobalId from the SHA-256 of the seed. The first
        /// 16 bytes give the 128 bits: 2 bits in the first character and 6 bits in each of the
        /// other 21.
        /// </summary>
        private static string Guid22(string seed)
        {
            byte[] hash;
            using (var sha = SHA256.Create())
                hash = sha.ComputeHash(Encoding.UTF8.GetBytes(seed));
            var chars = new char[22];
            // 128 bits: the first character holds only the top 2, the other 21 hold 6 each.
            chars[0] = B64[hash[0] >> 6];
            // Character i starts at bit i*6-4 of the 128. For i=1 that is bit 2 (hash[0] & 63),
            // and for i=21 it is bit 122 (hash[15] & 63).
            for (int i = 1; i < 22; i++)
            {
                int bit = i * 6 - 4;
                int index = bit / 8;
                int offset = bit % 8;
                int value;
                // When offset is at most 2, all six bits lie in one byte. Otherwise they span two:
                // i=3 starts at bit 14, which joins the low 2 bits of hash[1] with the top 4 bits
                // of hash[2].
                if (offset <= 2)
                    value = (hash[index] >> (2 - offset)) & 63;
                else
                    value = ((hash[index] << (offset - 2)) | (index + 1 < hash.Length ? hash[index + 1] >> (10 - offset) : 0)) & 63;
                // Each 6-bit value 0..63 selects one character of B64.
                chars[i] = B64[value];
            }
            return new string(chars);
        }

        /// <summary>
        /// Collects the length in inches and weight in pounds for one key. Values that agree within
        /// 0.001 are kept, and a disagreement clears the value and sets a flag that blocks any
        /// later value.
        /// </summary>
        private sealed class ElementQuantity
        {
            public double? LengthInches;
            public double? WeightPounds;
            public bool LengthConflict;
            public bool WeightConflict;
            public string ConflictNote = "";

            /// <summary>
            /// Null, zero and negative inputs are ignored. The first positive value is stored, a
            /// matching value changes nothing, and a different value triggers a conflict.
            /// </summary>
            public void Merge(double? lengthInches, double weightPounds)
            {
                if (lengthInches.HasValue && lengthInches.Value > 0)
                {
                    if (!LengthInches.HasValue)
                    {
                        // After a conflict LengthInches is null again, and this guard keeps a
                        // later value from bringing it back.
                        if (!LengthConflict) LengthInches = lengthInches;
                    }
                    else if (Math.Abs(LengthInches.Value - lengthInches.Value) > 0.001)
                    {
                        // Records the two lengths that first disagreed, such as "120 in and 144
                        // in", for the warning in Enrich.
                        ConflictNote = string.Format("{0:0.###} in and {1:0.###} in", LengthInches.Value, lengthInches.Value);
                        LengthConflict = true;
                        LengthInches = null;
                    }
                }
                // Weight uses the same rule as length, without a note.
                if (weightPounds > 0)
                {
                    if (!WeightPounds.HasValue)
                    {
                        if (!WeightConflict) WeightPounds = weightPounds;
                    }
                    else if (Math.Abs(WeightPounds.Value - weightPounds) > 0.001)
                    {
                        WeightConflict = true;
                        WeightPounds = null;
                    }
                }
            }

            /// <summary>
            /// Conflict flags carry over before values are merged, so a conflicting source leaves
            /// this quantity conflicting too.
            /// </summary>
            public void Merge(ElementQuantity other)
            {
                if (other.LengthConflict)
                {
                    LengthConflict = true;
                    LengthInches = null;
                    // The first conflict note is kept.
                    if (ConflictNote.Length == 0) ConflictNote = other.ConflictNote;
                }
                if (other.WeightConflict)
                {
                    WeightConflict = true;
                    WeightPounds = null;
                }
                // A null weight becomes 0, which the value merge ignores.
                Merge(other.LengthInches, other.WeightPounds.GetValueOrDefault());
            }
        }
    }
}
