/*
 * Carries four integer counts, Uploaded, Skipped, Deferred and Swept, as an immutable record with
 * value equality.
 */
using System.Security.Cryptography;
using Microsoft.EntityFrameworkCore;
using RalteTor.Edge.Data;
using RalteTor.Edge.Shared;

namespace RalteTor.Edge.Core;

public sealed record SupportAttachmentUploadReport(int Uploaded, int Skipped, int Deferred, int Swept);
