/*
 * Reflection helpers that classify numeric types and decide whether one type can be converted to
 * another. GetNumericTypeKind strips Nullable, rejects enums and maps the type code to a kind
 * number, which IsNumericType tests against zero. IsCastableTo tries three checks in turn:
 * ordinary assignability, then a fixed table of built-in numeric conversions held in s_dict, and
 * finally public static op_Implicit or op_Explicit methods declared on the source type.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace BraneTro.Utils
{
    /// <summary>
    /// Extension functions for Type.
    /// </summary>
    public static class TypeExtensions
    {
        /// <summary>
        /// Keyed by the target type, with each list naming the source types accepted for that
        /// target. For example, s_dict[typeof(long)] contains int, so IsCastableTo(typeof(int),
        /// typeof(long)) returns true through this table. A target that is not a key, such as byte
        /// or char, gets no help from here.
        /// </summary>
        private static readonly Dictionary<Type, List<Type>> s_dict = new Dictionary<Type, List<Type>>
        {
            { typeof(decimal), new List<Type>
                {
                    typeof(sbyte), typeof(byte),
                    typeof(short), typeof(ushort),
                    typeof(int), typeof(int), typeof(uint),
                    typeof(long), typeof(ulong),
                    typeof(char)
                }
            },
            { typeof(double), new List<Type>
                {
                    typeof(sbyte), typeof(byte),
                    typeof(short), typeof(ushort),
                    typeof(int), typeof(int), typeof(uint),
                    typeof(long), typeof(ulong),
                    typeof(char),
                    typeof(float)
                }
            },
            { typeof(float), new List<Type>
                {
                    typeof(sbyte), typeof(byte),
                    typeof(short), typeof(ushort),
                    typeof(int), typeof(int), typeof(uint),
                    typeof(long), typeof(ulong),
                    typeof(char),
                    typeof(float)
                }
            },
            { typeof(ulong), new List<Type>
                {
                    typeof(byte),
                    typeof(ushort),
                    typeof(uint),
                    typeof(char)
                }
            },
            { typeof(long), new List<Type>
                {
                    typeof(sbyte), typeof(byte),
                    typeof(short), typeof(ushort),
                    typeof(int), typeof(uint),
                    typeof(char),
                }
            },
            { typeof(uint), new List<Type>
                {
                    typeof(byte),
                    typeof(ushort),
                    typeof(char)
                }
            },
            { typeof(int), new List<Type>
                {
                    typeof(sbyte), typeof(byte),
                    typeof(short), typeof(ushort),
                    typeof(char)
                }
            },
            { typeof(ushort), new List<Type>
                {
                    typeof(byte),
                    typeof(char)
                }
            },
            { typeof(short), new List<Type>
                {
                    typeof(sbyte), typeof(byte)
                }
            }
        };
        /// <summary>
        /// Check type on numeric.
        /// int*, float*, double, decimal and char
        /// </summary>
        /// <param name="type">Type for checking.</param>
        /// <returns>Is numeric?</returns>
        public static bool IsNumericType(this Type type)
        {
            // Nullable and non-nullable forms agree: typeof(double?) and typeof(double) both
            // return true, while bool, string and any enum return false.
            return type.GetNumericTypeKind() != 0;
        }

        /// <summary>
        /// Check type on integer.
        /// Only int.
        /// </summary>
        /// <param name="type">Type for checking.</param>
        /// <returns>Is Integer?</returns>
        public static bool IsInteger(this Type type)
        {
            // Exact match on System.Int32 only, so long, short and int? all return false.
            return type == typeof(int);
        }

        /// <summary>
        /// If type is nullable. 
        /// </summary>
        /// <param name="type">Type for checking.</param>
        /// <returns>Is nullable?</returns>
        public static bool IsNullableType(this Type type)
        {
            // True only for constructed Nullable types such as int?; reference types, which also
            // accept null, return false.
            return type.IsGenericType && type.GetGenericTypeDefinition() == typeof(Nullable<>);
        }

        /// <summary>
        /// Type without "Nullable". 
        /// </summary>
        /// <param name="type">Type from nullable checking.</param>
        /// <returns>Type without "Nullable"</returns>
        public static Type GetNonNullableType(this Type type)
        {
            // int? becomes int; any other type comes back unchanged.
            return type.IsNullableType() ? type.GetGenericArguments()[0] : type;
        }

        /// <summary>
        /// Get numeric type kind.
        /// </summary>
        /// <param name="type">Type for checking.</param>
        /// <returns>Kind: 0-not numeric, 1-float, 2-int, 3-uint</returns>
        public static int GetNumericTypeKind(this Type type)
        {
            // Unwrapping first lets int? report the same kind as int.
            type = type.GetNonNullableType();
            // Enums are excluded even though Type.GetTypeCode would report the code of their
            // underlying integer type.
            if (type.IsEnum)
                return 0;

            switch (Type.GetTypeCode(type))
            {
                // Char is grouped with the floating-point and decimal types as kind 1, not with
                // the integer kinds.
                case TypeCode.Char:
                case TypeCode.Single:
                case TypeCode.Double:
                case TypeCode.Decimal:
                    return 1;
                case TypeCode.SByte:
                case TypeCode.Int16:
                case TypeCode.Int32:
                case TypeCode.Int64:
                    return 2;
                case TypeCode.Byte:
                case TypeCode.UInt16:
                case TypeCode.UInt32:
                case TypeCode.UInt64:
                    return 3;
            }
            return 0;
        }

        public static bool IsCastableTo(this Type from, Type to)
        {
            // Covers identity, base classes, implemented interfaces and boxing to object.
            if (to.IsAssignableFrom(from))
            {
                return true;
            }
            // Only exact source types in the list count; a nullable source such as int? is not
            // unwrapped here.
            if (s_dict.ContainsKey(to) && s_dict[to].Contains(from))
            {
                return true;
            }
            // Finds only conversion operators declared public static on the source type whose
            // return type equals to exactly; operators declared on the target type are not
            // searched.
            var methods = from.GetMethods(BindingFlags.Public | BindingFlags.Static)
                              .Where(m => m.ReturnType == to && (m.Name == "op_Implicit" || m.Name == "op_Explicit"));
            return methods.Any();
        }
    }
}
