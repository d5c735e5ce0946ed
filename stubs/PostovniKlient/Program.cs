// Stand-in for a mail client (no mail is sent from CI). The program starts it as its "custom
// program" with the arguments built from the template in the e-mail settings; the stand-in writes
// every argument after the first, one per line, into the file named by the first.
// Use: in the e-mail settings choose the custom program, give the path of the built PostovniKlient
// and an argument template whose first line is the output file, e.g.
//   /tmp/posta.txt
//   {Prijemci}
//   {Predmet}
//   {Priloha}
File.WriteAllLines(args[0], args.Skip(1));
