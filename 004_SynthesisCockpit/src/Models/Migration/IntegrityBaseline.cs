using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace SynthesisCockpit.Models.Migration;

/// <summary>Baseline snapshot kept in the .opn (no field is read yet).</summary>
public class IntegrityBaseline
{
}
