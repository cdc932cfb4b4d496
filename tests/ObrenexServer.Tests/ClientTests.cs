using System;
using System.IO;
using obrenex;
using ObrenexServer;
using Xunit;

// The page's client side (UniAttach, Migrated_udn_fenvodex.send/receive, FenbezoReply) against the
// data server stand-in, on its own ports (broker 9160, requests 9161-9164).
public class ClientTests
{
	const int PORT = 9160;
	static readonly object started = Start();

	static object Start()
	{
		udn_fenvodex.uLog = new UniLog("", "", 0, "");
		string data = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data", "obrenex-data.txt");
		DataServer server = new DataServer(Database.Load(data), PORT, 4);
		server.Start();
		return server;
	}

	static FenbezoData Query(string session, params string[] pars)
	{
		FenbezoData q = new FenbezoData();
		q.setInit(0);
		q.addPar("fenmero.SESSION", session);
		foreach (string p in pars)
			q.addPar(p);
		q.addPar("fenmero.END", "");
		return q;
	}

	static FenbezoReply Exchange(FenbezoData q, bool keepConnected, bool crypt)
	{
		Assert.NotNull(started);
		UniAttach u = new UniAttach(PORT, "127.0.0.1", 1, 3, 100, 5000, keepConnected);
		Assert.True(u.attachToHost());
		Migrated_udn_fenvodex page = new Migrated_udn_fenvodex();
		Assert.True(page.send(u.m_OutStream, q.buildPacket(FenbezoData.QUERY), crypt ? '\u0002' : '\0', "test"));
		string s = page.receive(u.m_InStream, false, "test");
		u.m_Socket.Close();
		FenbezoReply r = new FenbezoReply(false);
		r.setPacket(s);
		Assert.True(r.parsePacket());
		return r;
	}

	[Fact]
	public void SectionsAnswerTheAskedFieldsOrderedFilteredAndCounted()
	{
		FenbezoReply r = Exchange(Query("s1",
			"fenmero.SECTION=cheap", "fenmero.COMMAND=select", "fenmero.DATABASE=items", "fenmero.INDEX=$PRICE",
			"fenmero.COUNT=3", "fenmero.RECORD=1", "fenmero.RETFIELD=$NAME", "fenmero.RETFIELD=$PRICE",
			"fenmero.RECORDEND=1", "fenmero.SECTIONEND=cheap",
			"fenmero.SECTION=one", "fenmero.DATABASE=items", "fenmero.INDEX=$ID", "fenmero.KEY=3", "fenmero.COUNT=-1",
			"fenmero.RECORD=1", "fenmero.RETFIELD=$NAME", "fenmero.RECORDEND=1", "fenmero.SECTIONEND=one",
			"fenmero.SECTION=menu", "fenmero.COMMAND=treeviewmenu", "fenmero.DATABASE=menu", "fenmero.INDEX=$VA",
			"fenmero.KEY=1", "fenmero.SECTIONEND=menu"), false, false);

		Assert.Equal(FenbezoReply.RESULT, r.getType());
		Assert.Equal("0", r.find("fenmero.STATUS"));
		r.find_SectionInit("cheap");
		Assert.Equal(3, r.getSectionRecordCount());
		Assert.Equal("3", r.findinRecord("fenmero.COUNT", 0));
		Assert.Equal("Banan", r.findinRecord("$NAME", 1));
		Assert.Equal("Äpple", r.findinRecord("$NAME", 2));
		Assert.Equal("6", r.findinRecord("$PRICE", 3));
		Assert.Equal("", r.findinRecord("$STOCK", 1));
		r.find_SectionInit("one");
		Assert.Equal(1, r.getSectionRecordCount());
		Assert.Equal("Citron", r.findinRecord("$NAME", 1));
		r.find_SectionInit("menu");
		Assert.Equal(6, r.getSectionRecordCount());
		Assert.Equal("2", r.findinRecord("$LE", 2));
		Assert.Equal("1.1", r.findinRecord("$VA", 2));
		Assert.Equal("Lista", r.findinRecord("$TX", 2));
	}

	[Fact]
	public void LoginChecksTheUserTableOverKeptConnectionAndCrypt()
	{
		try
		{
			Assert.Equal("801", Exchange(Query("s2", "fenmero.ACTION=login", "login_NAME=anna", "login_PASSWORD=fel"), true, true).find("fenmero.STATUS"));
			Assert.Equal("802", Exchange(Query("s2", "fenmero.ACTION=updateuser", "login_PASSWORD=nytt"), true, true).find("fenmero.STATUS"));
			Assert.Equal("0", Exchange(Query("s2", "fenmero.ACTION=login", "login_NAME=anna", "login_PASSWORD=anna1"), true, true).find("fenmero.STATUS"));
			Assert.Equal("0", Exchange(Query("s2", "fenmero.ACTION=logout"), true, true).find("fenmero.STATUS"));
			Assert.Equal("802", Exchange(Query("s2", "fenmero.ACTION=updateuser", "login_PASSWORD=nytt"), true, true).find("fenmero.STATUS"));
		}
		finally
		{
			new UniAttach(PORT, "127.0.0.1", 1, 1, 1, 1000, true).closeDown();
		}
	}

	[Fact]
	public void UnknownTableGivesAnErrorReplyAndASlowTableATimeout()
	{
		FenbezoReply error = Exchange(Query("s3", "fenmero.SECTION=x", "fenmero.DATABASE=nosuch", "fenmero.SECTIONEND=x"), false, false);
		Assert.Equal(FenbezoReply.ERROR, error.getType());
		Assert.Equal("805", error.find("fenmero.STATUS"));
		FenbezoReply timeout = Exchange(Query("s3", "fenmero.TIMEOUT=300", "fenmero.SECTION=x", "fenmero.DATABASE=slow", "fenmero.SECTIONEND=x"), false, false);
		Assert.Equal(FenbezoReply.TIMEOUT, timeout.getType());
	}
}
