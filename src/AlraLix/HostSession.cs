/*
 * Pins the running process's identity when it opens and re-verifies it on every guarded access.
 * The constructor requires Windows and an entry assembly that is this bundled single-file
 * assembly. It also requires the OS image path to equal Environment.ProcessPath with no reparse
 * point on the path or any ancestor. It then records the process creation time and holds the image
 * open read-only with read sharing, recording its file identity and SHA. One monitor, gate,
 * serializes access, and BeginOperation keeps it entered until the lease is disposed. Dispose only
 * marks the session while a lease is out and leaves Close to the lease.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using Microsoft.Win32.SafeHandles;

namespace AlraLix {
	internal sealed class HostSession: IDisposable {
		readonly object gate=new object();
		FileStream image;
		readonly string path,imageSha;
		readonly long creation;
		readonly FileIdentity identity;
		readonly VerifiedAssetCache assets=new VerifiedAssetCache();
		readonly CancellationTokenSource cancellation=new CancellationTokenSource();
		readonly CancellationToken cancellationToken;
		/// <summary>
		/// active is true while a lease is out. disposeRequested lets CheckAlive refuse at once
		/// while Close is deferred to the lease.
		/// </summary>
		bool active,disposed,disposeRequested;
		/// <summary>
		/// An int rather than a bool so Interlocked.Exchange can make Cancel run only once.
		/// </summary>
		int cancelled;
		[DllImport("kernel32.dll")]static extern IntPtr GetCurrentProcess();
		[DllImport("kernel32.dll",CharSet=CharSet.Unicode,SetLastError=true)]static extern bool QueryFullProcessImageName(IntPtr process,uint flags,StringBuilder path,ref uint size);
		[DllImport("kernel32.dll",SetLastError=true)]static extern bool GetProcessTimes(IntPtr process,out long creation,out long exit,out long kernel,out long user);
		[StructLayout(LayoutKind.Sequential)]struct FileIdentity{internal uint Attributes,CreationLow,CreationHigh,AccessLow,AccessHigh,WriteLow,WriteHigh,VolumeSerial,SizeHigh,SizeLow,Links,IndexHigh,IndexLow;}
		[DllImport("kernel32.dll",SetLastError=true)]static extern bool GetFileInformationByHandle(SafeFileHandle file,out FileIdentity info);
		static void Require(bool yes){if(!yes)throw new InvalidOperationException("HOST_IDENTITY_REFUSED");}
		static string ImagePath(){StringBuilder value=new StringBuilder(32768);uint size=32768;
			// size must end strictly below the buffer capacity, so a path that fills the whole
			// buffer is refused.
			Require(QueryFullProcessImageName(GetCurrentProcess(),0,value,ref size));Require(size>0&&size<32768);return Path.GetFullPath(value.ToString());}
		/// <summary>
		/// Walks from the full path up to the root and refuses any component marked as a reparse
		/// point.
		/// </summary>
		static void NoLinks(string input){for(string value=Path.GetFullPath(input);value!=null;value=Directory.GetParent(value)==null?null:Directory.GetParent(value).FullName)Require((File.GetAttributes(value)&FileAttributes.ReparsePoint)==0);}
		static FileIdentity Identity(FileStream file){FileIdentity value;Require(GetFileInformationByHandle(file.SafeFileHandle,out value));return value;}
		/// <summary>
		/// Compares volume serial, file index and size only. Timestamps and attributes may change
		/// without failing the check.
		/// </summary>
		static bool Same(FileIdentity a,FileIdentity b){return a.VolumeSerial==b.VolumeSerial&&a.IndexHigh==b.IndexHigh&&a.IndexLow==b.IndexLow&&a.SizeHigh==b.SizeHigh&&a.SizeLow==b.SizeLow;}
		[UnconditionalSuppressMessage("SingleFile","IL3000",Justification="Location emptiness is intentionally used only to refuse unsupported split-assembly deployment; actual image identity uses Environment.ProcessPath, OS image path and a file lease.")]
		static bool IsBundledAssembly(Assembly own){return string.IsNullOrEmpty(own.Location);}
		HostSession(Action<long,long> progress){cancellationToken=cancellation.Token;
			try{Assembly own=typeof(HostSession).Assembly,entry=Assembly.GetEntryAssembly();
				Require(entry!=null&&own==entry&&!own.IsDynamic);
				Require(OperatingSystem.IsWindows());path=ImagePath();NoLinks(path);
				string processPath=Environment.ProcessPath;
				Require(!string.IsNullOrEmpty(processPath)&&string.Equals(path,Path.GetFullPath(processPath),StringComparison.OrdinalIgnoreCase));
				Require(IsBundledAssembly(own));
				long creation,exit,kernel,user;
				Require(GetProcessTimes(GetCurrentProcess(),out creation,out exit,out kernel,out user)&&creation>0);this.creation=creation;
				// FileShare.Read makes later opens for writing fail while this handle is held.
				image=new FileStream(path,FileMode.Open,FileAccess.Read,FileShare.Read);
				// The image must be between 1 byte and 512 MiB. Position is reset to 0 after
				// hashing so later readers start at the beginning.
				Require(image.Length>0&&image.Length<=536870912);identity=Identity(image);imageSha=VerifiedAssetCache.HashStream(image,progress);image.Position=0;CheckAlive();
			}catch{if(image!=null)image.Dispose();image=null;cancellation.Dispose();throw;}}
		internal static HostSession Open(Action<long,long> progress=null){return new HostSession(progress);}
		internal string HashImmutable(string path,long size,Action<long,long> progress=null){lock(gate){CheckAlive();return assets.Hash(path,size,progress);}}
		internal long AssetBytesHashed{get{lock(gate){CheckAlive();return assets.BytesHashed;}}}internal string ImageSha{get{lock(gate){CheckAlive();return imageSha;}}}
		internal CancellationToken Cancellation{get{return cancellationToken;}}
		/// <summary>
		/// ObjectDisposedException is swallowed because Close may already have disposed the token
		/// source.
		/// </summary>
		internal void Cancel(){if(Interlocked.Exchange(ref cancelled,1)==0){try{cancellation.Cancel();}catch(ObjectDisposedException){}}}
		/// <summary>
		/// The disposed check comes before the cancel check, so a disposed session reports
		/// ObjectDisposedException even though Dispose also cancels.
		/// </summary>
		internal void CheckAlive(){lock(gate){if(disposed||disposeRequested)throw new ObjectDisposedException("HostSession");
			if(Volatile.Read(ref cancelled)!=0)throw new OperationCanceledException("HOST_CANCELLED");
			long creation,exit,kernel,user;
			Require(GetProcessTimes(GetCurrentProcess(),out creation,out exit,out kernel,out user)&&creation==this.creation);
			Require(string.Equals(ImagePath(),path,StringComparison.OrdinalIgnoreCase)&&string.Equals(Environment.ProcessPath,path,StringComparison.OrdinalIgnoreCase));NoLinks(path);
			Require(image!=null&&image.CanRead&&imageSha!=null&&imageSha.Length==64&&Same(identity,Identity(image)));
			// Reopening by path catches a different file placed at the same path, which would
			// carry a different index or size.
			using(FileStream check=new FileStream(path,FileMode.Open,FileAccess.Read,FileShare.Read))Require(Same(identity,Identity(check)));}}
		/// <summary>
		/// TryEnter does not wait, so a call while another thread holds the gate fails immediately.
		/// On success the monitor stays entered and is released only by the lease, which must
		/// therefore be disposed on the same thread.
		/// </summary>
		internal IDisposable BeginOperation(){if(!Monitor.TryEnter(gate))throw new InvalidOperationException("HOST_BUSY");
			try{CheckAlive();if(active)throw new InvalidOperationException("HOST_BUSY");active=true;return new OperationLease(this);}catch{Monitor.Exit(gate);throw;}}
		/// <summary>
		/// The nested finally blocks dispose the cache, the image and the token source even if an
		/// earlier disposal throws.
		/// </summary>
		void Close(){if(disposed)return;disposed=true;FileStream value=image;image=null;try{assets.Dispose();}finally{try{if(value!=null)value.Dispose();}finally{cancellation.Dispose();}}}
		/// <summary>
		/// Cancel runs before taking the lock, so the token is signalled while a lease holder still
		/// owns the gate.
		/// </summary>
		public void Dispose(){Cancel();lock(gate){disposeRequested=true;if(!active)Close();}}
		sealed class OperationLease: IDisposable {
			HostSession owner;
			internal OperationLease(HostSession owner){this.owner=owner;}
			/// <summary>
			/// Clearing owner makes a repeated Dispose a no-op, so the monitor is not exited twice.
			/// </summary>
			public void Dispose(){HostSession value=owner;if(value==null)return;owner=null;
				try{value.active=false;if(value.disposeRequested)value.Close();}finally{Monitor.Exit(value.gate);}}
		}
	}
}
