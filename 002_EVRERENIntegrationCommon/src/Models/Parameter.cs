/*
 * Pairs a name and a value with a Type; nothing checks that they match.
 */
using System;

namespace EVREREN.Integration.Common.Models
{
    public class Parameter
    {
        public string Name { get; set; }
        public Type Type { get; set; }
        public object Value { get; set; }
    }
}
