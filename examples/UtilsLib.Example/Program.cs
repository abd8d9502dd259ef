/*
 * Optionally sets one named config value from two arguments, then prints each config type with its
 * value.
 */
using System;
using UtilsLib;

if (args.Length == 2)
    UtilsL.ConfigIniValue(Enum.Parse<UtilsL.ConfigIniType>(args[0]), args[1]);

foreach (var type in Enum.GetValues<UtilsL.ConfigIniType>())
    Console.WriteLine(type + "=" + UtilsL.ConfigIniValue(type));
