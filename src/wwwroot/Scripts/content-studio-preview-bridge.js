// Placeholder for the Content Studio preview bridge script: the front-end is built outside this repository.
