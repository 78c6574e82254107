/*
 * Turns a dynamic disk back into a basic one and formats a single partition as FAT32 or exFAT by
 * writing the on-disk structures directly through the device. Every operation first reads the
 * current partition table with Lesen. The two formatters then share a flow: find the entry by its
 * start sector, compute the layout, zero the affected area in 4 MiB chunks, and write FAT, root
 * data and the backup boot area. They write the main boot sector last, with a Sichern flush
 * between stages. Afterwards, on MBR disks, they correct the partition type byte and return a
 * JsonObject summary.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading;

namespace TallaNex.Kern;
public static partial class Engine
{
	// ---- dynamische Platte zur Basisplatte ----
	// Die LDM-Einträge werden entfernt und die angegebenen Volumes als gewöhnliche Partitionen eingetragen.
	public static JsonObject DynamischZuBasis(IGeraet g,IReadOnlyList<(long start,long laenge)> volumes)
	{
		Tabelle t=Lesen(g);
		int s=t.Sektor;
		long platteSektoren=g.Groesse/s;
		// On MBR the LDM entries are those with type 0x42; on GPT they are those with either LDM
		// type GUID.
		var ldm=t.Eintraege.Where(x=>t.Stil=="MBR"?x.MbrTyp==0x42:(x.TypGuid==GLdmMeta||x.TypGuid==GLdmDaten)).ToList();
		Pruefe(ldm.Count>0,"Die Platte ist nicht dynamisch.");
		// jedes Volume muss auf der Platte liegen; überschneiden darf es sich weder mit anderen Volumes
		// noch mit den bestehenden Partitionen
		var vols=volumes.OrderBy(v=>v.start).ToList();
		// Volumes are sorted by start, so each one must begin after the previous end: (100,50)
		// ends at 149, so the next volume must start at 150 or later.
		long ende=-1;
		foreach(var v in vols)
		{
			Pruefe(v.start>0&&v.laenge>0&&v.start+v.laenge<=platteSektoren,"Ein Volume liegt außerhalb der Platte.");
			Pruefe(v.start>ende,"Zwei Volumes überschneiden sich. Bitte neu einlesen.");
			ende=v.start+v.laenge-1;
		}
		// Only primary and non-LDM entries are checked for overlap; logical partitions inside an
		// extended one are excluded.
		var partitionen=t.Eintraege.Where(x=>!ldm.Contains(x)&&!x.Logisch).ToList();
		foreach(var v in vols)foreach(var p in partitionen)
			Pruefe(p.Start>v.start+v.laenge-1||v.start>p.Ende,"Ein Volume überschneidet sich mit einer anderen Partition.");
		var neuePartitionen=new List<(long start,long laenge,string dateisystem)>();
		foreach(var v in vols)
			neuePartitionen.Add((v.start,v.laenge,Startsektor(Lies(g,v.start*s,s),s)?.fs??""));
		if(t.Stil=="MBR")
		{
			Pruefe(partitionen.Count+vols.Count<=4,"Auf eine MBR-Basisplatte passen höchstens 4 primäre Partitionen. Bitte erst Volumes löschen oder zusammenlegen.");
			Pruefe(vols.All(v=>v.start+v.laenge-1<=0xFFFFFFFFL),"Bei MBR geht das nur bis 2 TB.");
			// The LDM slots are cleared first, so they become free for the new entries found
			// below.
			foreach(var m in ldm)t.Mbr.AsSpan(446+m.Platz*16,16).Clear();
			foreach(var v in neuePartitionen)
			{
				// A slot counts as free when its type byte is zero.
				int i=Enumerable.Range(0,4).First(i=>t.Mbr[446+i*16+4]==0);
				var p=t.Mbr.AsSpan(446+i*16,16);
				p.Clear();
				// FAT32 gets type 0x0C, FAT gets 0x0E and anything else, including an unrecognised
				// volume, gets 0x07.
				p[4]=v.dateisystem=="FAT32"?(byte)0x0C:v.dateisystem=="FAT"?(byte)0x0E:(byte)0x07;
				BinaryPrimitives.WriteUInt32LittleEndian(p[8..],(uint)v.start);
				BinaryPrimitives.WriteUInt32LittleEndian(p[12..],(uint)v.laenge);
				// CHS-Felder für Anfang und Ende ebenfalls füllen
				Chs(p[1..4],v.start,s);
				Chs(p[5..8],v.start+v.laenge-1,s);
			}
			// MBR-PRIVHEAD: an LBA 6, wie es bei MBR üblich ist
			var o=Lies(g,6*s,s);
			// The sector is zeroed only if it really carries the PRIVHEAD signature.
			if(Encoding.ASCII.GetString(o,0,8)=="PRIVHEAD")Schreib(g,6*s,new byte[s]);
			Schreib(g,0,t.Mbr);
		}
		else
		{
			foreach(var v in vols)
				Pruefe(v.start>=t.ErsteLba&&v.start+v.laenge-1<=t.LetzteLba,"Ein Volume liegt außerhalb des nutzbaren GPT-Bereichs.");
			foreach(var m in ldm)
			{
				if(m.TypGuid==GLdmMeta)
				{
					// On GPT the PRIVHEAD is looked for in the last sector of each LDM metadata
					// partition.
					var o=Lies(g,m.Ende*s,s);
					if(Encoding.ASCII.GetString(o,0,8)=="PRIVHEAD")Schreib(g,m.Ende*s,new byte[s]);
				}
				t.Feld.AsSpan(m.Platz*t.EintragGroesse,t.EintragGroesse).Clear();
			}
			foreach(var v in neuePartitionen)
			{
				// A GPT entry counts as free when its type GUID is empty.
				int i=Enumerable.Range(0,t.Anzahl).First(i=>new Guid(t.Feld.AsSpan(i*t.EintragGroesse,16).ToArray())==Guid.Empty);
				var e=t.Feld.AsSpan(i*t.EintragGroesse,t.EintragGroesse);
				e.Clear();
				GDaten.TryWriteBytes(e[..16]);
				Guid.NewGuid().TryWriteBytes(e[16..32]);
				BinaryPrimitives.WriteUInt64LittleEndian(e[32..],(ulong)v.start);
				// The end LBA is inclusive, so start 2048 with length 1000 gives 3047.
				BinaryPrimitives.WriteUInt64LittleEndian(e[40..],(ulong)(v.start+v.laenge-1));
				Encoding.Unicode.GetBytes("Basic data partition").CopyTo(e[56..]);
			}
			GptFeldSchreiben(g,t);
		}
		g.Sichern();   // zuerst müssen die Metadaten-Partitionen verschwunden sein
		// Startsektoren der Volumes an ihre neue Lage anpassen
		foreach(var e in neuePartitionen)StartsektorAnpassen(g,e.start,e.laenge,s);
		g.Sichern();
		return new()
		{
			["partitionen"]=neuePartitionen.Count,
			["stil"]=t.Stil
		};
	}

	// Für große Partitionen sind 4 KiB je Cluster bei FAT32 zu klein.
	public static int Fat32Cluster(long bytes)
	{
		// Cluster size is picked by byte size; a 10 GiB partition gets 8192.
		if(bytes<=8L<<30)return 4096;    // bis 8 GiB
		if(bytes<=16L<<30)return 8192;    // bis 16 GiB
		if(bytes<=32L<<30)return 16384;    // bis 32 GiB
		return 32768;
	}

	// ---- FAT32 ----
	// `start` in Sektoren, `cluster` in Bytes. `cluster<=0` heißt: die Größe wird passend gewählt.
	public static JsonObject Fat32Formatieren(IGeraet g,long start,int cluster,string name,Melder? melden=null,CancellationToken ct=default)
	{
		var t=Lesen(g);int s=t.Sektor;
		// Extended containers are skipped, and if the layout changed since the caller read it, no
		// entry matches and the call fails.
		var e=t.Eintraege.FirstOrDefault(x=>x.Start==start&&!x.Erweitert)??throw new Exception("Die Partition steht nicht mehr an dieser Stelle. Bitte neu einlesen.");
		long anzahlSektoren=e.Laenge;
		// The boot sector stores the total sector count in 32 bits.
		Pruefe(anzahlSektoren<=0xFFFFFFFFL,"FAT32 geht höchstens bis 2 TB (bei 512-Byte-Sektoren).");
		if(cluster<=0)cluster=Fat32Cluster(anzahlSektoren*s);
		// The cluster size must be a power of two, at least one sector and at most 64 KiB.
		Pruefe(cluster>=s&&cluster<=65536&&(cluster&(cluster-1))==0,"Diese Clustergröße geht bei FAT32 nicht.");
		int spc=cluster/s;                     // Sektoren je Cluster
		Pruefe(spc<=128,"Diese Clustergröße geht bei FAT32 nicht.");  // FAT32 kennt höchstens 64-KiB-Cluster
		long fatSektoren=1,anzahlCluster=0,daten=0;               // FAT-Sektoren, Cluster
		// The FAT size depends on the cluster count, which in turn depends on the FAT size. The
		// loop grows fatSektoren until it stops changing. Example: 2^24 sectors of 512 bytes with spc 8
		// settle at about 16,370 FAT sectors.
		for(int i=0;i<20;i++)
		{
			// 32 reserved sectors, followed by two FAT copies, and the rest divided into clusters.
			anzahlCluster=(anzahlSektoren-32-2*fatSektoren)/spc;
			// 4 bytes per FAT entry plus the two reserved entries, rounded up to whole sectors.
			long neu=((anzahlCluster+2)*4+s-1)/s;
			if(neu<=fatSektoren)break;
			fatSektoren=neu;
		}
		anzahlCluster=(anzahlSektoren-32-2*fatSektoren)/spc;
		daten=anzahlCluster;
		// Fewer than 65525 clusters would be taken for FAT12/16, which is why small partitions are
		// refused.
		Pruefe(daten>=65525,"Die Partition ist für FAT32 mit dieser Clustergröße zu klein. Bitte eine kleinere Clustergröße oder FAT/exFAT wählen.");
		Pruefe(daten<=268435445,"Für so viele Cluster ist FAT32 nicht gemacht. Bitte eine größere Clustergröße wählen.");
		long basis=start*s;
		// The serial number is random and never zero.
		uint id=(uint)Random.Shared.NextInt64(1,uint.MaxValue);
		// The label is upper-cased, and control, non-ASCII and forbidden characters become '_'. It
		// is then padded or cut to 11 bytes, so "Fotos/Alt" becomes "FOTOS_ALT  ", and a blank
		// name gives "NO NAME".
		var bezeichnung=Encoding.ASCII.GetBytes((string.IsNullOrWhiteSpace(name)?"NO NAME":new string((name.ToUpperInvariant()).Select(c=>c>=' '&&c<127&&!"\"*+,./:;<=>?[\\]|".Contains(c)?c:'_').ToArray())).PadRight(11)[..11]);
		var bs=new byte[s];
		// The boot sector carries 32 reserved sectors and 2 FATs, with FSInfo in sector 1, the
		// backup boot sector in sector 6 and the root directory in cluster 2.
		bs[0]=0xEB;bs[1]=0x58;bs[2]=0x90;
		Encoding.ASCII.GetBytes("MSWIN4.1").CopyTo(bs,3);
		BinaryPrimitives.WriteUInt16LittleEndian(bs.AsSpan(11),(ushort)s);
		bs[13]=(byte)spc;
		BinaryPrimitives.WriteUInt16LittleEndian(bs.AsSpan(14),32);
		bs[16]=2;
		bs[21]=0xF8;
		BinaryPrimitives.WriteUInt16LittleEndian(bs.AsSpan(24),63);
		BinaryPrimitives.WriteUInt16LittleEndian(bs.AsSpan(26),255);
		// The hidden-sector field holds only 32 bits, so larger starts are capped.
		BinaryPrimitives.WriteUInt32LittleEndian(bs.AsSpan(28),(uint)Math.Min(start,0xFFFFFFFFL));
		BinaryPrimitives.WriteUInt32LittleEndian(bs.AsSpan(32),(uint)anzahlSektoren);
		BinaryPrimitives.WriteUInt32LittleEndian(bs.AsSpan(36),(uint)fatSektoren);
		BinaryPrimitives.WriteUInt32LittleEndian(bs.AsSpan(44),2);
		BinaryPrimitives.WriteUInt16LittleEndian(bs.AsSpan(48),1);
		BinaryPrimitives.WriteUInt16LittleEndian(bs.AsSpan(50),6);
		bs[64]=0x80;
		bs[66]=0x29;
		BinaryPrimitives.WriteUInt32LittleEndian(bs.AsSpan(67),id);
		bezeichnung.CopyTo(bs,71);
		Encoding.ASCII.GetBytes("FAT32   ").CopyTo(bs,82);
		Fat32Startcode.CopyTo(bs,90);
		bs[510]=0x55;bs[511]=0xAA;
		var fsInfo=new byte[s];
		BinaryPrimitives.WriteUInt32LittleEndian(fsInfo.AsSpan(0),0x41615252);
		BinaryPrimitives.WriteUInt32LittleEndian(fsInfo.AsSpan(484),0x61417272);
		// Free clusters are data-1 because cluster 2 is taken by the root directory, and the
		// next-free hint is cluster 3.
		BinaryPrimitives.WriteUInt32LittleEndian(fsInfo.AsSpan(488),(uint)(daten-1));
		BinaryPrimitives.WriteUInt32LittleEndian(fsInfo.AsSpan(492),3);
		BinaryPrimitives.WriteUInt32LittleEndian(fsInfo.AsSpan(508),0xAA550000);
		var signaturSektor=new byte[s];
		signaturSektor[510]=0x55;signaturSektor[511]=0xAA;

		// Reservebereich, beide FATs und den ersten Datencluster löschen, damit alte Einträge nicht mehr gelten — Stück für Stück in 4-MiB-Blöcken schicken
		long groesse=(32+2*fatSektoren+spc)*s;
		// One aligned, zeroed 4 MiB buffer is reused for every write, and the last chunk is
		// shorter.
		using(var leer=new Werkzeuge.Ausgerichtet(4<<20))
		{
			leer.Memory.Span.Clear();
			for(long gesendet=0;gesendet<groesse;gesendet+=4<<20)
			{
				ct.ThrowIfCancellationRequested();
				int n=(int)Math.Min(4<<20,groesse-gesendet);
				g.Schreiben(basis+gesendet,leer.Memory.Span[..n]);
				melden?.Invoke("fat32",gesendet+n,groesse);
			}
		}
		var fat0=new byte[s];
		// Entries 0 and 1 are reserved, and entry 2 ends the one-cluster chain of the root
		// directory.
		BinaryPrimitives.WriteUInt32LittleEndian(fat0.AsSpan(0),0x0FFFFFF8);
		BinaryPrimitives.WriteUInt32LittleEndian(fat0.AsSpan(4),0x0FFFFFFF);
		BinaryPrimitives.WriteUInt32LittleEndian(fat0.AsSpan(8),0x0FFFFFFF);
		for(int kopie=0;kopie<2;kopie++)Schreib(g,basis+(32+kopie*fatSektoren)*s,fat0);
		var wurzel=new byte[s];
		// The root's only entry is the volume label, marked by attribute 8.
		bezeichnung.CopyTo(wurzel,0);
		wurzel[11]=8;
		Schreib(g,basis+(32+2*fatSektoren)*s,wurzel);

		// Bootsektoren: erst die Sicherungskopie, zum Schluss der Hauptbootsektor
		Schreib(g,basis+1*s,fsInfo);
		Schreib(g,basis+2*s,signaturSektor);
		Schreib(g,basis+7*s,fsInfo);
		Schreib(g,basis+8*s,signaturSektor);
		Schreib(g,basis+6*s,bs);
		g.Sichern();
		Schreib(g,basis,bs);
		g.Sichern();
		// MBR-Partitionstyp auf FAT32-LBA (0x0C) stellen
		if(t.Stil=="MBR"&&e.MbrTyp!=0x0C)
		{
			if(e.Logisch)
			{
				var ebr=Lies(g,e.EbrLba*s,s);
				// Offset 450 is the type byte of the EBR's first slot (446+4), which describes
				// this logical partition.
				ebr[450]=0x0C;
				Schreib(g,e.EbrLba*s,ebr);
			}
			else
			{
				t.Mbr[446+e.Platz*16+4]=0x0C;
				Schreib(g,0,t.Mbr);
			}
			g.Sichern();
		}
		return new()
		{
			["cluster"]=cluster,
			["cluster_anzahl"]=daten,
			["fatSektoren"]=fatSektoren,
			["seriennummer"]=id.ToString("X8")
		};
	}

	// ---- exFAT ----
	// Clustergröße für exFAT nach Partitionsgröße
	public static int ExFatCluster(long bytes)
	{
		// A 100 GiB partition gets 131072-byte clusters.
		if(bytes<=256L<<20)return 4096;    // bis 256 MiB
		if(bytes<=32L<<30)return 32768;    // bis 32 GiB
		return 131072;                      // darüber
	}

	// ein Schritt der exFAT-Prüfsumme
	static uint ExSumme(uint c,byte b)=>((c&1)!=0?0x80000000u:0)+(c>>1)+b;

	// exFAT: Bootbereich, FAT, Bitmap, Upcase-Tabelle und Wurzelverzeichnis anlegen
	public static JsonObject ExFatFormatieren(IGeraet g,long start,int cluster,string name,Melder? melden=null,CancellationToken ct=default)
	{
		var t=Lesen(g);int s=t.Sektor;
		var e=t.Eintraege.FirstOrDefault(x=>x.Start==start&&!x.Erweitert)??throw new Exception("Die Partition steht nicht mehr an dieser Stelle. Bitte neu einlesen.");
		long anzahlSektoren=e.Laenge;
		if(cluster<=0)cluster=ExFatCluster(anzahlSektoren*s);
		// exFAT kennt Cluster-Größen bis zu 32 MiB
		Pruefe(cluster>=s&&cluster<=33554432&&(cluster&(cluster-1))==0,"Diese Clustergröße geht bei exFAT nicht.");
		int spc=cluster/s;
		// The boot sector stores sector size and sectors per cluster as powers of two.
		int log2s=BitOperations.Log2((uint)s),log2spc=BitOperations.Log2((uint)spc);
		// FAT-Länge und Heap-Beginn iterativ bestimmen
		long heap=0,fat=1,daten=0;
		// The FAT starts after both 12-sector boot regions, or at 1 MiB if that is further in:
		// 2048 sectors at 512 bytes, or 256 at 4096 bytes.
		long versatz=Math.Max(24,(1024*1024)/s);
		for(int i=0;i<20;i++)
		{
			// The cluster heap is rounded up to a cluster boundary, and the FAT length is iterated
			// as in FAT32 until it stops growing.
			heap=((versatz+fat+spc-1)/spc)*spc;
			daten=(anzahlSektoren-heap)/spc;
			long neu=((daten+2)*4+s-1)/s;
			if(neu<=fat)break;
			fat=neu;
		}
		// Heap-Beginn mit der endgültigen FAT-Länge
		heap=((versatz+fat+spc-1)/spc)*spc;
		daten=Math.Min((anzahlSektoren-heap)/spc,4294967283);
		Pruefe(daten>=16,"Die Partition ist für exFAT zu klein.");
		// Cluster numbers are 32-bit, so the heap must fit in 0xFFFFFFFF clusters.
		Pruefe(anzahlSektoren<=0xFFFFFFFFL*spc+heap,"Die Partition ist für diese Clustergröße zu groß.");
		long basis=start*s;
		uint id=(uint)Random.Shared.NextInt64(1,uint.MaxValue);
		// The layout starts with the allocation bitmap at cluster 2, then the upcase table, then
		// one root cluster. With 100000 clusters of 32 KiB the bitmap has 12500 bytes in one
		// cluster, so upcase starts at cluster 3.
		long bitmapBytes=(daten+7)/8;
		long bitmapCluster=(bitmapBytes+cluster-1)/cluster;
		long upcaseCluster=(ExFatUpcase.Length+cluster-1)/cluster;
		uint clusterBitmap=2;
		uint clusterUpcase=(uint)(2+bitmapCluster);
		uint clusterWurzel=(uint)(2+bitmapCluster+upcaseCluster);
		long belegt=bitmapCluster+upcaseCluster+1;
		Pruefe(belegt<daten,"Die Partition ist für exFAT zu klein.");
		// ---- Bootsektor ----
		var bs=new byte[s];
		// The boot sector holds partition offset and length, FAT offset and length, heap offset,
		// cluster count, root cluster, serial, revision 1.00, the two shifts, one FAT, drive 0x80
		// and an unknown use percentage.
		bs[0]=0xEB;bs[1]=0x76;bs[2]=0x90;
		Encoding.ASCII.GetBytes("EXFAT   ").CopyTo(bs,3);
		BinaryPrimitives.WriteUInt64LittleEndian(bs.AsSpan(64),(ulong)start);
		BinaryPrimitives.WriteUInt64LittleEndian(bs.AsSpan(72),(ulong)anzahlSektoren);
		BinaryPrimitives.WriteUInt32LittleEndian(bs.AsSpan(80),(uint)versatz);
		BinaryPrimitives.WriteUInt32LittleEndian(bs.AsSpan(84),(uint)fat);
		BinaryPrimitives.WriteUInt32LittleEndian(bs.AsSpan(88),(uint)heap);
		BinaryPrimitives.WriteUInt32LittleEndian(bs.AsSpan(92),(uint)daten);
		BinaryPrimitives.WriteUInt32LittleEndian(bs.AsSpan(96),clusterWurzel);
		BinaryPrimitives.WriteUInt32LittleEndian(bs.AsSpan(100),id);
		BinaryPrimitives.WriteUInt16LittleEndian(bs.AsSpan(104),256);
		bs[108]=(byte)log2s;
		bs[109]=(byte)log2spc;
		bs[110]=1;
		bs[111]=0x80;
		bs[112]=0xFF;
		for(int i=120;i<510;i++)bs[i]=0xF4;
		bs[510]=0x55;bs[511]=0xAA;
		// Each boot region has 12 sectors: main boot, 8 extended sectors ending in the signature,
		// 2 zero sectors and the checksum sector.
		var erweiterterSektor=new byte[s];
		erweiterterSektor[s-2]=0x55;erweiterterSektor[s-1]=0xAA;
		var nullSektor=new byte[s];
		var satz=new List<byte[]>{bs};
		for(int i=0;i<8;i++)satz.Add(erweiterterSektor);
		satz.Add(nullSektor);
		satz.Add(nullSektor);
		uint summe=0;
		// The checksum covers sectors 0 to 10, except the volume-flag bytes 106–107 and the
		// percent-in-use byte 112.
		for(int block=0;block<11;block++)for(int i=0;i<s;i++)
			if(block!=0||(i!=106&&i!=107&&i!=112))summe=ExSumme(summe,satz[block][i]);
		var summenSektor=new byte[s];
		// The checksum sector repeats the 32-bit sum over its full length.
		for(int i=0;i<s;i+=4)BinaryPrimitives.WriteUInt32LittleEndian(summenSektor.AsSpan(i),summe);
		satz.Add(summenSektor);
		// Bootbereich, FAT und die belegten Cluster in 4-MiB-Blöcken löschen
		long feldGroesse=(heap+belegt*spc)*s;
		using(var leer=new Werkzeuge.Ausgerichtet(4<<20))
		{
			leer.Memory.Span.Clear();
			for(long gesendet=0;gesendet<feldGroesse;gesendet+=4<<20)
			{
				ct.ThrowIfCancellationRequested();
				int n=(int)Math.Min(4<<20,feldGroesse-gesendet);
				g.Schreiben(basis+gesendet,leer.Memory.Span[..n]);
				melden?.Invoke("exfat",gesendet+n,feldGroesse);
			}
		}
		// ---- FAT ----
		var fattab=new byte[((belegt+2)*4+s-1)/s*s];
		BinaryPrimitives.WriteUInt32LittleEndian(fattab.AsSpan(0),0xFFFFFFF8);
		BinaryPrimitives.WriteUInt32LittleEndian(fattab.AsSpan(4),0xFFFFFFFF);
		// Each entry points to the next cluster and the last one ends the chain: cluster 3 with
		// length 2 sets entry 3 to 4 and entry 4 to 0xFFFFFFFF.
		void KetteAnlegen(uint cluster,long anzahl)
		{
			for(long i=0;i<anzahl;i++)BinaryPrimitives.WriteUInt32LittleEndian(fattab.AsSpan((int)((cluster+i)*4)),i==anzahl-1?0xFFFFFFFF:(uint)(cluster+i+1));
		}
		// Cluster 2 is the first heap cluster, so cluster nr lies (nr-2)*spc sectors past the heap
		// offset.
		long ClusterAdresse(uint nr)=>basis+(heap+(nr-2)*spc)*s;
		KetteAnlegen(clusterBitmap,bitmapCluster);
		KetteAnlegen(clusterUpcase,upcaseCluster);
		KetteAnlegen(clusterWurzel,1);
		Schreib(g,basis+versatz*s,fattab);
		// ---- Bitmap ----
		var bmp=new byte[(belegt+7)/8+s-1&~(s-1)];
		// Bit i%8 of byte i/8 marks heap cluster i+2 as used, and the buffer is rounded up to
		// whole sectors.
		for(long i=0;i<belegt;i++)bmp[i/8]|=(byte)(1<<(int)(i%8));
		Schreib(g,ClusterAdresse(clusterBitmap),bmp);
		// ---- Upcase
		var upcaseTabelle=new byte[(ExFatUpcase.Length+s-1)/s*s];
		ExFatUpcase.CopyTo(upcaseTabelle,0);
		Schreib(g,ClusterAdresse(clusterUpcase),upcaseTabelle);
		// Prüfsumme der Upcase-Tabelle
		uint upcaseSumme=0;
		// The upcase checksum is taken over the unpadded table, and its length is also what the
		// directory entry stores.
		foreach(byte b in ExFatUpcase)upcaseSumme=ExSumme(upcaseSumme,b);
		// ---- Wurzelverzeichnis: Bitmap, Upcase-Tabelle, Bezeichnung ----
		var wurzel=new byte[s];
		// The label is limited to 11 UTF-16 characters.
		name??="";name=name.Trim();if(name.Length>11)name=name[..11];
		if(name!="")
		{
			// Entry 0x83 holds a label with its length; 0x03 is the label entry when the label is
			// empty.
			wurzel[0]=0x83;
			wurzel[1]=(byte)name.Length;
			Encoding.Unicode.GetBytes(name).CopyTo(wurzel,2);
		}
		else wurzel[0]=0x03;
		// Entry 0x81 is the allocation bitmap, with its first cluster at offset 52 and its byte
		// length at 56.
		wurzel[32]=0x81;
		BinaryPrimitives.WriteUInt32LittleEndian(wurzel.AsSpan(52),clusterBitmap);
		BinaryPrimitives.WriteUInt64LittleEndian(wurzel.AsSpan(56),(ulong)bitmapBytes);
		// Entry 0x82 is the upcase table, with its checksum at 68, first cluster at 84 and length
		// at 88.
		wurzel[64]=0x82;
		BinaryPrimitives.WriteUInt32LittleEndian(wurzel.AsSpan(68),upcaseSumme);
		BinaryPrimitives.WriteUInt32LittleEndian(wurzel.AsSpan(84),clusterUpcase);
		BinaryPrimitives.WriteUInt64LittleEndian(wurzel.AsSpan(88),(ulong)ExFatUpcase.Length);
		Schreib(g,ClusterAdresse(clusterWurzel),wurzel);
		// ---- erst der Sicherungsbootbereich (Sektoren 12–23), zuletzt der Hauptbootbereich ----
		for(int i=12;i<24;i++)Schreib(g,basis+i*s,satz[i-12]);
		g.Sichern();
		// The main region is written backwards, so that sector 0 with its signature is the last to
		// reach the device.
		for(int i=11;i>=0;i--)Schreib(g,basis+i*s,satz[i]);
		g.Sichern();
		// MBR-Partitionstyp auf 0x07 stellen
		if(t.Stil=="MBR"&&e.MbrTyp!=0x07)
		{
			if(e.Logisch)
			{
				var ebr=Lies(g,e.EbrLba*s,s);
				ebr[450]=0x07;
				Schreib(g,e.EbrLba*s,ebr);
			}
			else
			{
				t.Mbr[446+e.Platz*16+4]=0x07;
				Schreib(g,0,t.Mbr);
			}
			g.Sichern();
		}
		return new()
		{
			["cluster"]=cluster,
			["cluster_anzahl"]=daten,
			["seriennummer"]=id.ToString("X8")
		};
	}
}
