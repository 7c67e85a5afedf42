/*
 * Supplies a fixed set of mathematical and physical constants for display. Each constant has a
 * symbol, an English description, a value string, an optional unit and a power-of-ten field. The
 * constructor gathers the shared static Constant instances into Items and writes German
 * descriptions into their Localizations dictionaries. Because those instances are static, every
 * ConstantViewModel edits the same objects, and building another one just rewrites the same "de"
 * keys. GetLocalizedDescription returns the entry for a language tag, or falls back to the English
 * Description.
 */
using System;
using System.Collections.Generic;

namespace Graph3D.ViewModels
{
	public class ConstantViewModel
	{
		public ConstantViewModel()
		{
			// The order of this array sets the display order, which differs from the order the
			// static fields are declared in.
			Items = new[]
			{
				Constant.π,
				Constant.c,
				Constant.e,
				Constant.F,
				Constant.g,
				Constant.G,
				Constant.h,
				Constant.i,
				Constant.ε0,
				Constant.µ0,
				Constant.α,
				Constant.γ,
				Constant.σ
			};

			// These writes go to the static instances, so they show up for every user of Constant,
			// not only this view model.
			Constant.π.Localizations["de"] = "Kreiszahl Pi";
			Constant.c.Localizations["de"] = "Lichtgeschwindigkeit";
			Constant.e.Localizations["de"] = "Eulersche Zahl";
			Constant.F.Localizations["de"] = "Faraday Konstante";
			Constant.g.Localizations["de"] = "Fallbeschleunigung";
			Constant.G.Localizations["de"] = "Gravitationskonstante";
			Constant.h.Localizations["de"] = "Planck Konstante";
			Constant.i.Localizations["de"] = "Imaginäre Zahl";
			Constant.ε0.Localizations["de"] = "Elektrische Feldkonstante";
			Constant.µ0.Localizations["de"] = "Magnetische Feldkonstante";
			Constant.α.Localizations["de"] = "Feigenbaum Konstante";
			Constant.γ.Localizations["de"] = "Euler–Mascheroni Konstante";
			Constant.σ.Localizations["de"] = "Stefan–Boltzmann Konstante";
		}

		public Constant[] Items { get; private set; }
	}

	public class Constant
	{
		public string Name { get; set; }

		public string Description { get; set; }

		public string Value { get; set; }

		public string Unit { get; set; }

		/// <summary>
		/// IsScientific is true for any non-zero value. For example, h (-34) reports true and c (0)
		/// reports false.
		/// </summary>
		public short EPower { get; set; }

		public bool IsScientific
		{
			get { return EPower != 0; }
		}

		/// <summary>
		/// Falls back to Description when Localizations is null or has no entry for langTag. For
		/// example, after the constructor has run, "de" on F gives "Faraday Konstante", while "fr"
		/// gives "Faraday constant " with its trailing space.
		/// </summary>
		public string GetLocalizedDescription(string langTag)
		{
			if (Localizations?.ContainsKey(langTag) != true)
			{
				return Description;
			}

			return Localizations[langTag];
		}

		public IDictionary<string, string> Localizations { get; set; } = new Dictionary<string, string>();

		/// <summary>
		/// The π and e strings concatenate a double, which is formatted with the current culture at
		/// type initialisation, so the decimal separator can vary by culture.
		/// </summary>
		public static Constant π = new Constant() { Name = "π", Description = "Pi - Archimedes' constant", Value = "≈" + Math.PI };
		public static Constant e = new Constant() { Name = "e", Description = "Euler's number", Value = "≈" + Math.E };
		public static Constant F = new Constant() { Name = "F", Description = "Faraday constant ", Value = "≈96485.33289", Unit = "C/mol" };
		public static Constant ε0 = new Constant() { Name = "ε", Description = "Electric constant ", Value = "≈8.854187817", EPower = -12, Unit = "F/m" };
		public static Constant µ0 = new Constant() { Name = "µ", Description = "Magnetic constant ", Value = "≈1.2566370614", EPower = -6, Unit = "H/m" };
		public static Constant c = new Constant() { Name = "c", Description = "Speed of light", Value = "≈299792458", Unit = "m/s" };
		public static Constant g = new Constant() { Name = "g", Description = "Gravity of Earth", Value = "≈9.80665", Unit = "m/s²" };
		public static Constant G = new Constant() { Name = "G", Description = "Gravitational constant", Value = "≈6.67408", EPower = -11, Unit = "m³ / kg×s²" };
		public static Constant h = new Constant() { Name = "h", Description = "Planck's constant", Value = "≈6.62607004", EPower = -34, Unit = "Js" };
		/// <summary>
		/// i and the last two constants have no unit, so Unit stays null and EPower stays 0.
		/// </summary>
		public static Constant i = new Constant() { Name = "i", Description = "Imaginary number", Value = "=√(-1)" };
		public static Constant α = new Constant { Name = "α", Description = "Feigenbaum constant", Value = "≈2.5029078750958928222839" };
		public static Constant σ = new Constant() { Name = "σ", Description = "Stefan–Boltzmann constant", Value = "≈5.670367", EPower = -8, Unit = "W×m⁻²×K⁻⁴" };
		public static Constant γ = new Constant() { Name = "γ", Description = "Euler–Mascheroni constant", Value = "≈0.57721566490153286060651" };
	}
}
