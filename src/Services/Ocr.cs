using System.Collections.Concurrent;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using ICSharpCode.SharpZipLib.Tar;
using Peltebex.ProofMate;
using Peltebex.ProofMate.Models;
using Peltebex.ProofMate.Services;
using Peltebex.ProofMate.ViewModel;

namespace Peltebex.ProofMate.Services;
