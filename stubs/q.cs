// Stand-in for the program's string table: the real q.cs(N) decodes the program's own hidden
// strings, which this project does not decode. This one maps no id to any text; it returns a
// neutral layout that keeps the id and both format items, so String.Format still shows its arguments.
public static class q {
    public static string cs(int id) {
        return id + " {0} {1}";
    }
}
