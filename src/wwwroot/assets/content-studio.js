// Placeholder for the Content Studio editor bundle: the front-end is built outside this repository.
